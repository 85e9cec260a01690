/*
 * Fills the title, sort caption and column texts of one board from a list of entries for one sort
 * mode. Apply orders the entries by the selected mode's value and keeps at most the configured row
 * count. It builds one rich-text string per column, so a row is a matching line in every column.
 * Each column is written back only when its text has changed. Full prints a number with every
 * digit, and Compact shortens large numbers for the narrower columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

namespace TorneZo
{
    // Fills a board's texts: title, sort caption and one column per field, ranked by
    // the selected mode: highest hit, damage, kills, bosses, deaths.
    internal static class BoardText
    {
        /// <summary>
        /// Mode order shared by ModeTokens, Value and the columns at index 2 to 6 in Apply: highest
        /// hit, damage, kills, bosses, deaths.
        /// </summary>
        internal const int Modes = 5;
        private static readonly string[] ModeTokens =
        {
            "nf_lb_maxdmg", "nf_lb_total", "nf_lb_kills", "nf_lb_bosses", "nf_lb_deaths"
        };

        /// <summary>
        /// Clamps out-of-range modes, so -1 gives the first token and 7 gives the last.
        /// </summary>
        internal static string ModeToken(int sort) { return ModeTokens[Mathf.Clamp(sort, 0, Modes - 1)]; }

        /// <summary>
        /// Returns a double so that the float, double and int fields sort on one scale; any mode
        /// other than 0 to 3 reads Deaths.
        /// </summary>
        private static double Value(Entry entry, int mode)
        {
            switch (mode)
            {
                case 0: return entry.MaxHit;
                case 1: return entry.Damage;
                case 2: return entry.Kills;
                case 3: return entry.Bosses;
                default: return entry.Deaths;
            }
        }

        /// <summary>
        /// Requires sort in 0..4, since ModeTokens is indexed with it directly, and at least seven
        /// columns, since headers go to indexes 0 through 6.
        /// </summary>
        internal static void Apply(BoardTexts t, List<Entry> entries, int sort)
        {
            string selected = "#" + ColorUtility.ToHtmlStringRGB(t.Highlight);
            // Appending B0 makes an RRGGBBAA colour, so ink text is drawn at alpha 176 of 255.
            string ink = "#" + ColorUtility.ToHtmlStringRGB(t.Ink) + "B0";

            // Ties fall back to highest hit, then damage, then name.
            var rows = entries
                .OrderByDescending(e => Value(e, sort))
                .ThenByDescending(e => e.MaxHit)
                .ThenByDescending(e => e.Damage)
                .ThenBy(e => e.Name)
                .Take(Mathf.Max(1, Plugin.MaxRows.Value))
                .ToList();

            // Row height follows the column height, with room for at least five rows and the header.
            float rowHeight = Mathf.Clamp(t.Columns[0].rectTransform.sizeDelta.y / (Mathf.Max(rows.Count, 5) + 1.3f), 20f, 40f);
            // Example: a 306-unit column with 3 rows divides by max(3,5)+1.3 = 6.3, giving 48.6,
            // which is clamped to 40. Cells are then 26 and headers 14. With 20 rows, 306/21.3 =
            // 14.4 is raised to 20.
            float cellSize = Mathf.Round(rowHeight * 0.66f);
            float headSize = Mathf.Round(rowHeight * 0.36f);

            Set(t.Title, "<cspace=0.08em><b>" + Texts.L("nf_lb_title") + "</b></cspace>");
            Set(t.Sub, "<color=" + ink + ">" + Texts.L("nf_lb_sorting") + ":</color> <color=" + selected + "><b>" +
                Texts.L(ModeTokens[sort]) + "</b></color>");

            // Every column opens with the same line-height tag, so lines in the separate text
            // objects stay level with each other.
            var builders = new StringBuilder[t.Columns.Length];
            for (int i = 0; i < builders.Length; i++)
                builders[i] = new StringBuilder($"<line-height={rowHeight:0}>");
            Head(builders[0], "#", ink, headSize);
            Head(builders[1], Texts.L("nf_lb_player"), ink, headSize);
            for (int m = 0; m < Modes; m++)
                Head(builders[2 + m], Texts.L(ModeTokens[m]), m == sort ? selected : ink, headSize);

            for (int idx = 0; idx < rows.Count; idx++)
            {
                var e = rows[idx];
                // Only the first-ranked row is bold.
                string bold = idx == 0 ? "<b>" : "";
                string boldEnd = idx == 0 ? "</b>" : "";
                builders[0].Append($"\n<size={cellSize:0}><color={ink}>{idx + 1}</color></size>");
                // The noparse tag shows a name containing rich-text tags literally, so it cannot
                // restyle the board.
                builders[1].Append($"\n<size={cellSize:0}>{bold}<noparse>{e.Name}</noparse>{boldEnd}</size>");
                for (int m = 0; m < Modes; m++)
                {
                    // The highest-hit column prints every digit; the other value columns use the
                    // compact form.
                    string cell = m == 0 ? Full(Value(e, m)) : Compact(Value(e, m));
                    // Cells in the selected column are always highlighted and bold; the other
                    // columns are bold only on the first row.
                    builders[2 + m].Append(m == sort
                        ? $"\n<size={cellSize:0}><color={selected}><b>{cell}</b></color></size>"
                        : $"\n<size={cellSize:0}>{bold}{cell}{boldEnd}</size>");
                }
            }
            // With no entries, only the name column gets the placeholder line; the other columns
            // keep just their headers.
            if (rows.Count == 0) builders[1].Append($"\n<size={cellSize:0}><color={ink}>{Texts.L("nf_lb_empty")}</color></size>");

            for (int c = 0; c < builders.Length; c++) Set(t.Columns[c], builders[c].ToString());
        }

        /// <summary>
        /// Assigns only when the content differs, so a repeated refresh leaves an unchanged text
        /// untouched.
        /// </summary>
        private static void Set(TMP_Text t, string text)
        {
            if (t.text != text) t.text = text;
        }

        private static void Head(StringBuilder sb, string text, string color, float size)
        {
            // Upper-casing with the invariant culture gives the same header on every client
            // locale.
            sb.Append(string.Format("<size={0:0}><color={1}><cspace=0.04em>{2}</cspace></color></size>",
                size, color, text.ToUpperInvariant()));
        }

        private static string Full(double v)
        {
            // Rounds down before grouping: 1234567.9 becomes "1,234,567".
            return Math.Floor(v).ToString("#,0", Inv);
        }

        // A value below 100,000 shows every digit with grouping; beyond that it is
        // truncated onto the K/M/B/T suffix ladder.
        internal static string Compact(double v)
        {
            // Example: 99,999.9 stays "99,999", while 100,000 moves onto the suffixes.
            if (v < 100000)
                return Full(v);
            string[] suffix = { "K", "M", "B", "T" };
            double d = v / 1000;
            int i = 0;
            // Example: 2,345,678 gives d = 2345.678, which divides once more to 2.345678 with i =
            // 1, so the result is "2.3M". The loop stops at T, so 5e15 reads "5000T".
            while (d >= 1000 && i < suffix.Length - 1) { d /= 1000; i++; }
            // One decimal below 100, whole numbers above; always rounded down.
            string text = d < 100
                ? (Math.Floor(d * 10) / 10).ToString("0.#", Inv)
                : Math.Floor(d).ToString("0", Inv);
            return text + suffix[i];
        }

        /// <summary>
        /// Invariant culture keeps comma grouping and point decimals regardless of the client's
        /// locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
