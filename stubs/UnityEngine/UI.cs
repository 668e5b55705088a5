// Stand-in for Unity's UI: UnityEngine.UI, TextMesh Pro and the vector graphics image that holds a tab's icon.
namespace UnityEngine.UI
{
    public class Image : Behaviour { }

    public class HorizontalLayoutGroup : Behaviour { }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 24f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
    }
}

namespace UI.VectorGraphics
{
    public class SVGImage : UnityEngine.Behaviour
    {
        public UnityEngine.Sprite sprite { get; set; }
    }
}
