// Stand-in for UnityEngine.Sprite, Texture2D, Renderer, SpriteRenderer, Camera, CanvasRenderer, AudioClip, AudioSource (Unity engine), written for this project's callers.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    /// <summary>A texture held as an array of colours (nothing is drawn).</summary>
    public class Texture2D : Object
    {
        readonly Color[] _pixels;
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            _pixels = new Color[Math.Max(0, width * height)];
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>The file the sprite came from (null for a blank placeholder or a created sprite).</summary>
        internal string SourceFile { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = "" };

        /// <summary>A blank sprite with the given name (Resources sprites: this engine loads no images).</summary>
        internal static Sprite Placeholder(string name, string sourceFile)
            => new Sprite { texture = new Texture2D(1, 1), rect = new Rect(0, 0, 1, 1), pivot = new Vector2(0.5f, 0.5f), name = name, SourceFile = sourceFile };
    }

    /// <summary>Base of drawn components; enabled is its own flag (a Renderer is not a Behaviour).</summary>
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] int m_SortingOrder;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_FlipX;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public bool flipX { get => m_FlipX; set => m_FlipX = value; }
    }

    public sealed class CanvasRenderer : Component { }

    /// <summary>An orthographic camera on the fixed 1920x1080 screen; screen (0,0) is the bottom-left pixel.</summary>
    public sealed class Camera : Behaviour
    {
        [SerializeField] bool m_Orthographic = true;
        [SerializeField] float m_OrthographicSize = 5f;
        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The first enabled, active camera tagged "MainCamera", else any enabled active camera.</summary>
        public static Camera main
        {
            get
            {
                Camera any = null;
                foreach (var o in Engine.FindAll(typeof(Camera), false))
                {
                    var c = (Camera)o;
                    if (!c.enabled) continue;
                    if (c._gameObject.tag == "MainCamera") return c;
                    any ??= c;
                }
                return any;
            }
        }

        float PixelsPerUnit => Screen.height / (2f * m_OrthographicSize);

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var p = transform.position;
            return new Vector3((world.x - p.x) * PixelsPerUnit + Screen.width / 2f, (world.y - p.y) * PixelsPerUnit + Screen.height / 2f, world.z - p.z);
        }
        /// <summary>Screen pixel to world; the result's z is the camera's z plus the screen point's z (its distance in front of the camera).</summary>
        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            var p = transform.position;
            return new Vector3((screen.x - Screen.width / 2f) / PixelsPerUnit + p.x, (screen.y - Screen.height / 2f) / PixelsPerUnit + p.y, p.z + screen.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            var s = WorldToScreenPoint(world);
            return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z);
        }
    }

    /// <summary>A named sound (this engine holds no audio data).</summary>
    public sealed class AudioClip : Object
    {
    }

    /// <summary>Plays nothing; keeps what was asked so callers and logs can see it.</summary>
    public sealed class AudioSource : Behaviour
    {
        [SerializeField] float m_Pitch = 1f;
        [SerializeField] bool m_PlayOnAwake = true;
        public float pitch { get => m_Pitch; set => m_Pitch = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public AudioClip lastPlayed { get; private set; }
        public void PlayOneShot(AudioClip clip, float volumeScale) => lastPlayed = clip;
    }
}
