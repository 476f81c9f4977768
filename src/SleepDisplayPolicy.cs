/*
 * Spreads a word over a fixed number of display cells, one text element per cell, and fills the
 * unused cells with a dot; LabelLength tells how many leading cells hold letters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BririVel
{
    public static class SleepDisplayPolicy
    {
        private const string Filler = "·";

        public sealed class Layout
        {
            internal Layout(string[] text, int labelLength)
            {
                Text = text;
                LabelLength = labelLength;
            }

            public string[] Text { get; }

            public int LabelLength { get; }
        }

        public static Layout Create(string word, int cells)
        {
            var cellCount = Math.Max(0, cells);
            var letters = new List<string>();
            // Text elements keep a combining mark or surrogate pair in one cell; null counts as
            // empty and outer whitespace is trimmed.
            var enumerator = StringInfo.GetTextElementEnumerator((word ?? string.Empty).Trim());
            // Example: "SLEEPING" in 5 cells gives S,L,E,E,P with LabelLength 5, while in 10 cells
            // the last two cells hold the filler.
            while (enumerator.MoveNext() && letters.Count < cellCount)
            {
                letters.Add(enumerator.GetTextElement());
            }

            var text = new string[cellCount];
            for (var cell = 0; cell < cellCount; cell++)
            {
                text[cell] = cell < letters.Count ? letters[cell] : Filler;
            }

            return new Layout(text, letters.Count);
        }
    }
}
