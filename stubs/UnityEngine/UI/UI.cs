// Stand-in of the engine's UI (UnityEngine.UI) and of TextMesh Pro (TMPro): graphics with a colour,
// images with a sprite, labels with their text. Nothing is drawn.
namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class Text : MaskableGraphic { public string text { get; set; } = ""; }
}

namespace TMPro
{
    using UnityEngine;
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
    }
    public class TextMeshProUGUI : TMP_Text { }
}
