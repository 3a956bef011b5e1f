using UnityEngine;

namespace TacticsGame.Audio
{
    /// <summary>
    /// Plays the game's sound effects: looks the <see cref="SoundEffectType"/> up in
    /// the <see cref="SoundLibrary"/> asset and plays one of its clips once, at the
    /// entry's volume (times the caller's) and pitch (with its random variation).
    /// A scene singleton reached through <see cref="Instance"/>; types the library
    /// has no clip for are silent.
    /// </summary>
    public class TacticsAudio : MonoBehaviour
    {
        /// <summary>Resources path of the library used when none is assigned.</summary>
        public const string DefaultLibraryPath = "Audio/SoundLibrary";

        [SerializeField] private SoundLibrary _library;

        [Range(0f, 1f)]
        [SerializeField] private float _masterVolume = 1f;

        private AudioSource _source;

        /// <summary>The scene's audio player (null until one exists).</summary>
        public static TacticsAudio Instance { get; private set; }

        /// <summary>The sound library in use (null when none was found).</summary>
        public SoundLibrary Library => _library;

        /// <summary>The last effect played and its clip, for diagnostics.</summary>
        public SoundEffectType LastPlayed { get; private set; }
        public AudioClip LastClip { get; private set; }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;

            if (_library == null)
            {
                _library = Resources.Load<SoundLibrary>(DefaultLibraryPath);
                if (_library == null)
                    Debug.LogWarning($"[TacticsAudio] no SoundLibrary assigned or at Resources/{DefaultLibraryPath}; sounds are silent");
            }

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

            _source.pitch = entry.pitch + Random.Range(-entry.pitchVariation, entry.pitchVariation);
            _source.PlayOneShot(clip, entry.volume * volume * _masterVolume);
            LastPlayed = type;
            LastClip = clip;
        }
    }
}
