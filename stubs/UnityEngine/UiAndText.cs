// Stand-in for UnityEngine.UI.Graphic/Image (uGUI), TMPro.TMP_Text/TextMeshPro (TextMeshPro) and URP's PixelPerfectCamera, written for this project's callers.
namespace UnityEngine.UI
{
    /// <summary>A drawn UI element with a colour.</summary>
    public abstract class Graphic : Behaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
    }

    public abstract class MaskableGraphic : Graphic { }

    public sealed class Image : MaskableGraphic
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] bool m_PreserveAspect;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
    }
}

namespace TMPro
{
    /// <summary>Text component; text may hold rich-text tags such as &lt;b&gt;.</summary>
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        [UnityEngine.SerializeField] string m_text = "";
        public string text { get => m_text; set => m_text = value ?? ""; }
        /// <summary>The text without rich-text tags.</summary>
        public string GetParsedText() => System.Text.RegularExpressions.Regex.Replace(m_text, "<[^>]+>", "");
        public void ForceMeshUpdate() { }
    }

    /// <summary>World-space text.</summary>
    public sealed class TextMeshPro : TMP_Text { }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>Pixel-perfect settings of a 2D camera (kept; this engine renders no pixels).</summary>
    [RequireComponent(typeof(Camera))]
    public sealed class PixelPerfectCamera : Behaviour
    {
        public enum CropFrame { None, Pillarbox, Letterbox, Windowbox, StretchFill }
        [SerializeField] int m_AssetsPPU = 100, m_RefResolutionX = 320, m_RefResolutionY = 180;
        [SerializeField] bool m_UpscaleRT, m_PixelSnapping;
        [SerializeField] CropFrame m_CropFrame;
        public int assetsPPU { get => m_AssetsPPU; set => m_AssetsPPU = value; }
        public int refResolutionX { get => m_RefResolutionX; set => m_RefResolutionX = value; }
        public int refResolutionY { get => m_RefResolutionY; set => m_RefResolutionY = value; }
        public bool upscaleRT { get => m_UpscaleRT; set => m_UpscaleRT = value; }
        public bool pixelSnapping { get => m_PixelSnapping; set => m_PixelSnapping = value; }
        public CropFrame cropFrame { get => m_CropFrame; set => m_CropFrame = value; }
    }
}
