// Stand-in for the engine's text component (TextMeshPro): keeps what is set on it so a host can
// read it back; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }

    public enum FontStyles { Normal, Bold }

    public sealed class TextMeshProUGUI : Graphic
    {
        public string text = "";
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing;
        public float outlineWidth;
        public Color outlineColor = Color.black;

        public float alpha
        {
            get => color.a;
            set => color.a = value;
        }
    }
}
