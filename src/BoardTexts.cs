using TMPro;
using UnityEngine;

namespace TorneZo
{
    // The text elements of one board and the colours they are drawn in.
    public class BoardTexts : MonoBehaviour
    {
        public TMP_Text Title;
        public TMP_Text Sub;
        /// <summary>
        /// Rank, name, then one column per mode in BoardText's mode order; BoardText.Apply writes
        /// into indexes 0 to 6.
        /// </summary>
        public TMP_Text[] Columns;
        public Color Ink;
        public Color Highlight;
    }
}
