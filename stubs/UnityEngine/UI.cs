// Stand-in for Unity's UI components (UnityEngine.UI): nothing is drawn; Image, Text and
// Shadow keep what is set on them.
namespace UnityEngine
{
    public enum TextAnchor { MiddleCenter = 4 }
    public enum HorizontalWrapMode { Wrap }
    public enum VerticalWrapMode { Truncate }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10;
        public int resizeTextMaxSize = 40;
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }
}
