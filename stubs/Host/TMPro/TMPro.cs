// Stand-in for TextMeshPro: text objects and font assets as plain data (nothing is drawn).
using UnityEngine;

namespace UnityEngine
{
    /// <summary>A UI rectangle; its position is its object's transform.</summary>
    public class RectTransform : Component
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector3 localPosition { get => transform.localPosition; set => transform.localPosition = value; }
    }
}

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public class TextMeshPro : Renderer
    {
        RectTransform _rect;
        Material _fontMaterial;
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TMP_FontAsset font { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public FontStyles fontStyle { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public Material fontMaterial { get => _fontMaterial ??= new Material(font?.material ?? Material.Default); set => _fontMaterial = value; }
        /// <summary>
        /// The RectTransform is a separate component added next to the Transform on first use. In
        /// Unity, RectTransform derives from Transform and is the object's own transform.
        /// </summary>
        public RectTransform rectTransform => _rect ??= gameObject.GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }
}
