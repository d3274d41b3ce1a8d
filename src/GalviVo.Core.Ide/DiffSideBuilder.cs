using System;


namespace GalviVo.Core.Ide
{
    /// <summary>
    /// Builds the OLD (left) side of the diff review for an edit made through
    /// the IDE path.
    /// </summary>
    /// <remarks>
    /// The old side is the current file with the edit's old text put back where
    /// its new text sits. The new (right) side is the current file itself.
    /// </remarks>
    public static class DiffSideBuilder
    {
        /// <summary>
        /// Maximum distance, in lines, between where the edit is reported to start
        /// and a candidate hunk for the reported position to decide between several
        /// candidates.
        /// </summary>
        public const int ReportedLineTolerance = 500;

        /// <summary>
        /// Builds the old-side text for a pending edit from text the caller already
        /// has in hand.
        /// </summary>
        /// <param name="current">
        /// The file as it is now, which is the new side with the edit in it.
        /// </param>
        /// <param name="oldText">The edit's old text.</param>
        /// <param name="newText">The edit's new text.</param>
        /// <param name="reportedLine">
        /// The one-based line the edit was reported to start at, or null/0 when unknown.
        /// </param>
        /// <returns>
        /// The old side, or null when it cannot be located with enough confidence.
        /// </returns>
        public static DiffSides TryBuild(string current, string oldText, string newText, int? reportedLine)
        {
            // A null old text is refused, but an empty one is allowed: it stands for a pure
            // insertion, and the old side then just drops the new text. An empty new text is
            // refused because a deletion leaves nothing to find in the current file.
            if (oldText == null || string.IsNullOrEmpty(newText))
            {
                // No hunk to locate.
                return null;
            }
            if (current == null)
            {
                return null;
            }

            // Compare in one newline convention.
            string curN = current.Replace("\r\n", "\n");
            // Every index below refers to curN, so both returned sides use LF line endings even
            // when the file on disk uses CRLF.
            string newN = newText.Replace("\r\n", "\n");
            string oldN = oldText.Replace("\r\n", "\n");

            if (string.Equals(curN, newN, StringComparison.Ordinal))
            {
                // The whole file is the new text: there is no distinct old side to build.
                return null;
            }

            int at = LocateHunk(curN, newN, reportedLine);
            if (at < 0)
            {
                return null;
            }

            // Example: curN "a\nX\nb", newN "X", oldN "Y" and at 2 give "a\n" + "Y" + "\nb" =
            // "a\nY\nb".
            string oldSide = curN.Substring(0, at) + oldN + curN.Substring(at + newN.Length);
            // The line is taken from the new side, where the hunk actually sits.
            return new DiffSides(oldSide, curN, LineAt(curN, at));
        }

        /// <summary>
        /// Decides where an edit's hunk belongs in the file, from the caller's own
        /// account of the edit plus the edit's texts.
        /// </summary>
        /// <returns>
        /// 1-based line, or the reported line (0 when none) when the edit's text
        /// cannot be located in the file.
        /// </returns>
        public static int LocateLine(string current, string oldText, string newText, int? reportedLine)
        {
            // A null or non-positive reported line falls back to 0; a lifted comparison with null
            // is false.
            int fallback = reportedLine > 0 ? reportedLine.Value : 0;
            if (current == null || string.IsNullOrEmpty(newText))
            {
                return fallback;
            }

            string curN = current.Replace("\r\n", "\n");
            string newN = newText.Replace("\r\n", "\n");
            // Unlike TryBuild, a null old text counts as empty here, because only a line number is
            // needed.
            string oldN = oldText?.Replace("\r\n", "\n") ?? string.Empty;

            if (string.Equals(curN, newN, StringComparison.Ordinal))
            {
                // The whole file is the new text: no hunk to find, so use the
                // first line where the old and new texts differ.
                int at = FirstChangedLine(oldN, newN);
                // FirstChangedLine returns 0 only when the two texts are identical.
                return at > 0 ? at : fallback;
            }

            int hunkAt = LocateHunk(curN, newN, reportedLine);
            if (hunkAt < 0)
            {
                return fallback;
            }
            return LineAt(curN, hunkAt);
        }

        /// <summary>
        /// Finds where the new text sits in the file, or -1 if it cannot say.
        /// </summary>
        /// <remarks>
        /// With a reported line, the occurrence nearest to it is taken, provided it
        /// lies within <see cref="ReportedLineTolerance"/> lines. Without one, only
        /// a single occurrence is accepted.
        /// </remarks>
        private static int LocateHunk(string currentN, string newN, int? reportedLine)
        {
            System.Collections.Generic.List<(int index, int line)> hits = new();
            // Searching again from i + 1 counts overlapping occurrences too: "aa" in "aaa" hits at
            // 0 and at 1.
            for (int i = currentN.IndexOf(newN, StringComparison.Ordinal); i >= 0; i = currentN.IndexOf(newN, i + 1, StringComparison.Ordinal))
            {
                hits.Add((i, LineAt(currentN, i)));
            }
            if (hits.Count == 0)
            {
                return -1;
            }
            if (reportedLine is int reported && reported > 0)
            {
                (int index, int line) best = hits[0];
                foreach (var hit in hits)
                {
                    // The strict comparison keeps the earliest hit when two are equally near.
                    if (Math.Abs(hit.line - reported) < Math.Abs(best.line - reported))
                    {
                        best = hit;
                    }
                }
                // The tolerance is inclusive, so a nearest hit 501 lines away gives -1 rather than
                // a guess.
                return Math.Abs(best.line - reported) <= ReportedLineTolerance ? best.index : -1;
            }
            // Without a reported line, any repeat of the new text counts as ambiguous.
            return hits.Count == 1 ? hits[0].index : -1;
        }

        private static int FirstChangedLine(string a, string b)
        {
            int min = Math.Min(a.Length, b.Length);
            int i = 0;
            while (i < min && a[i] == b[i])
            {
                i++;
            }
            // If one text is a prefix of the other, i is the shorter text's length, and the line
            // is counted at that point in b.
            if (i == a.Length && i == b.Length)
            {
                return 0;
            }
            return LineAt(b, i);
        }

        private static int LineAt(string text, int index)
        {
            int line = 1;
            // Counts the '\n' characters before index. The cost is linear per call, and LocateHunk
            // calls this once per hit.
            for (int i = 0; i < index; i++)
            {
                if (text[i] == '\n')
                {
                    line++;
                }
            }
            return line;
        }
    }
}
