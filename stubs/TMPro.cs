// Stand-in for TextMeshPro: a text element keeps its text and style; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Top, TopLeft, TopRight }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextWrappingModes { NoWrap }

    public class TMP_Text : MonoBehaviour
    {
        /// <summary>
        /// Assigning only stores it; TextMeshPro also lays the text out again.
        /// </summary>
        public string text = "";
        public Color color;
        public Material fontSharedMaterial;
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing, richText;
        public float fontSize;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public Vector4 margin;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}
