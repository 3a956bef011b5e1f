using UnityEngine;

namespace TacticsGame.Audio
{
    /// <summary>
    /// Plays the game's sound effects: one clip of the <see cref="SoundLibrary"/> entry, at its
    /// volume and pitch. Types the library has no clip for are silent.
    /// </summary>
    public class TacticsAudio : MonoBehaviour
    {
        [SerializeField] private SoundLibrary _library;

        private AudioSource _source;

        /// <summary>The scene's audio player (null until one exists).</summary>
        public static TacticsAudio Instance { get; private set; }

        private void Awake()
        {
            // The last component to wake becomes Instance. OnDestroy clears it only if no newer
            // one has taken over.
            Instance = this;
            _source = GetComponent<AudioSource>();
            if (_source == null) _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Plays one clip of <paramref name="type"/>, <paramref name="volume"/> scaling the entry's volume.</summary>
        public void PlaySound(SoundEffectType type, float volume = 1f)
        {
            if (_library == null || _source == null) return;

            var entry = _library.GetSound(type);
            if (entry == null) return;

            var clip = entry.GetRandomClip();
            if (clip == null) return;

            // Pitch 1 with a variation of 0.1 gives a range of 0.9 to 1.1. The value stays on the
            // shared source until the next call.
            _source.pitch = entry.pitch + Random.Range(-entry.pitchVariation, entry.pitchVariation);
            // An entry volume of 0.8 with a volume argument of 0.5 plays at 0.4.
            _source.PlayOneShot(clip, entry.volume * volume);
        }
    }
}
