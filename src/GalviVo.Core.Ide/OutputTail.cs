using System;
using System.Collections.Generic;
using System.Linq;

namespace GalviVo.Core.Ide
{
    /// <summary>Picks the part of an output pane's text worth returning: matching lines, the last ones, within a size cap.</summary>
    public static class OutputTail
    {
        /// <summary>
        /// The lines of <paramref name="text"/> ("\n"-separated) that contain
        /// <paramref name="contains"/>, ignoring case; every line when it is null or empty. A final
        /// newline does not make an empty last line.
        /// </summary>
        public static IReadOnlyList<string> LinesContaining(string text, string contains)
        {
            if (string.IsNullOrEmpty(text)) return Array.Empty<string>();
            var lines = text.Split('\n').ToList();
            if (lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            if (string.IsNullOrEmpty(contains)) return lines;
            return lines.Where(l => l.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        /// <summary>The last <paramref name="tail"/> lines; all of them when tail is null.</summary>
        public static IReadOnlyList<string> LastLines(IReadOnlyList<string> lines, int? tail)
        {
            if (tail is not int n || n >= lines.Count) return lines;
            return lines.Skip(Math.Max(0, lines.Count - n)).ToList();
        }

        /// <summary>
        /// At most <paramref name="maxChars"/> characters from the end of the text, starting at a
        /// whole line when the kept part has a line break; the end is what a program wrote last.
        /// </summary>
        public static string Keep(string text, int maxChars, out bool trimmed)
        {
            trimmed = text != null && text.Length > maxChars;
            if (!trimmed) return text;
            string tail = maxChars <= 0 ? string.Empty : text.Substring(text.Length - maxChars);
            // A cut inside a line drops that partial line, so only whole lines are kept.
            if (tail.Length == 0 || text[text.Length - tail.Length - 1] == '\n') return tail;
            int firstBreak = tail.IndexOf('\n');
            return firstBreak >= 0 && firstBreak < tail.Length - 1 ? tail.Substring(firstBreak + 1) : tail;
        }
    }
}
