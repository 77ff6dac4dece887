// Stand-in of the engine's UI (UnityEngine.UI) and of TextMesh Pro (TMPro): graphics with a colour,
// images with a sprite, labels with their text. Nothing is drawn.
namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }
    }
    public class Text : MaskableGraphic { public string text { get; set; } = ""; }
    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
    }
}

namespace TMPro
{
    using UnityEngine;
    public enum TextAlignmentOptions { Left = 257, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098 }
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 16f;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
        public bool richText { get; set; } = true;
    }
    public class TextMeshProUGUI : TMP_Text { }
}
