using UnityEngine;

namespace TacticsGame.Audio
{
    /// <summary>
    /// ScriptableObject that maps sound effect types to actual AudioClips.
    /// Create instances via Assets > Create > TacticsGame > Sound Library.
    /// </summary>
    [CreateAssetMenu(fileName = "SoundLibrary", menuName = "TacticsGame/Sound Library")]
    public class SoundLibrary : ScriptableObject
    {
        [SerializeField]
        private SoundEntry[] _sounds;

        /// <summary>
        /// Get the sound entry for a given type.
        /// Returns null if no sound is configured for that type.
        /// </summary>
        public SoundEntry GetSound(SoundEffectType type)
        {
            if (_sounds == null)
                return null;

            // A linear scan where the first entry of the type wins, so later duplicates are never
            // returned.
            for (int i = 0; i < _sounds.Length; i++)
            {
                if (_sounds[i].type == type)
                    return _sounds[i];
            }

            return null;
        }

        /// <summary>
        /// Get all configured sound entries.
        /// </summary>
        public SoundEntry[] GetAllSounds()
        {
            // Returns the serialized array itself, not a copy, so writes to it change the asset's
            // entries.
            return _sounds;
        }

        [System.Serializable]
        public class SoundEntry
        {
            public SoundEffectType type;
            
            [Tooltip("Multiple clips for variety - one is randomly selected")]
            public AudioClip[] clips;

            /// <summary>
            /// Get a random clip from the available clips.
            /// </summary>
            public AudioClip GetRandomClip()
            {
                if (clips == null || clips.Length == 0)
                    return null;
                if (clips.Length == 1)
                    return clips[0];
                
                // The int overload excludes the maximum, so indices run from 0 to Length - 1 with
                // equal odds.
                return clips[Random.Range(0, clips.Length)];
            }
            
            [Range(0f, 1f)]
            public float volume = 1f;
            
            [Range(0.5f, 2f)]
            public float pitch = 1f;
            
            [Tooltip("Random pitch variation (+/-). Adds variety to repeated sounds.")]
            [Range(0f, 0.5f)]
            public float pitchVariation = 0.1f;
        }
    }
}
