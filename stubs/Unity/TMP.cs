// Stand-in for TextMeshPro (TMPro): the text fields LanviLin sets. No text is laid out or drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, TopRight, Left, Center, BottomLeft, BottomRight }
    public enum TextOverflowModes { Overflow }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public float outlineWidth;
        public Color32 outlineColor;
        public float characterSpacing;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
