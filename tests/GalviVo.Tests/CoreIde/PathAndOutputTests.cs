/*
 * Covers three small helpers. PathResolver.Resolve matches a path fragment against known files.
 * OutputTail filters and trims captured output by whole lines. DiagnosticDeduper keeps one copy of
 * a diagnostic reported by both Roslyn and the Error List. The path and output tests work on
 * in-memory strings and unrooted paths.
 */
using System.IO;
using GalviVo.Core.Ide;
using Xunit;

namespace GalviVo.Tests.CoreIde
{
    public class PathAndOutputTests
    {
        /// <summary>
        /// Program.cs is listed twice, and "./App//Program.cs" still resolves to one path with no
        /// ambiguity, so a repeated entry is not two candidates.
        /// </summary>
        private static readonly string[] Files =
        {
            "/src/App/Models/User.cs",
            "/src/App/OldModels/User.cs",
            "/src/App/Program.cs",
            "/src/App/Program.cs",
        };

        /// <summary>
        /// Fragments match whole trailing segments, case-insensitively, with either slash.
        /// "User.cs" fits two distinct files, so it gives no path and two ambiguous candidates.
        /// "ser.cs" is only part of a segment and matches nothing.
        /// </summary>
        [Theory]
        [InlineData("Models/User.cs", "/src/App/Models/User.cs", 0)]
        [InlineData(@"models\USER.cs", "/src/App/Models/User.cs", 0)]
        [InlineData("./App//Program.cs", "/src/App/Program.cs", 0)]
        [InlineData("/src/App/OldModels/../OldModels/User.cs", "/src/App/OldModels/User.cs", 0)]
        [InlineData("User.cs", null, 2)]
        [InlineData("ser.cs", null, 0)]
        [InlineData(" ", null, 0)]
        public void ResolveMatchesWholeTrailingSegments(string fragment, string found, int ambiguous)
        {
            var result = PathResolver.Resolve(fragment, Files);
            Assert.Equal(found, result.Path);
            Assert.Equal(found != null, result.IsMatch);
            Assert.Equal(ambiguous, result.AmbiguousMatches.Count);
        }

        [Fact]
        public void OutputTailFiltersAndKeepsTheLastLines()
        {
            // The filter is case-insensitive. A null or empty filter keeps every line, and the
            // trailing newline adds no empty line, so the count is 4.
            string text = "Loaded a.dll\nWARN one\nfine\nwarn two\n";
            Assert.Equal(new[] { "WARN one", "warn two" }, OutputTail.LinesContaining(text, "warn"));
            Assert.Equal(4, OutputTail.LinesContaining(text, null).Count);
            Assert.Empty(OutputTail.LinesContaining(string.Empty, null));

            var all = OutputTail.LinesContaining(text, "");
            Assert.Equal(new[] { "fine", "warn two" }, OutputTail.LastLines(all, 2));
            // The same list instance comes back when there is no limit or the limit is not below
            // the count.
            Assert.Same(all, OutputTail.LastLines(all, null));
            Assert.Same(all, OutputTail.LastLines(all, 10));
        }

        /// <summary>
        /// Keep drops whole leading lines until the rest fits. With max 7, "bbb\nccc" is exactly 7
        /// characters and fits; with 5 only "ccc" fits. A single line longer than max is cut to max
        /// characters.
        /// </summary>
        [Theory]
        [InlineData("aaa\nbbb\nccc", 100, "aaa\nbbb\nccc", false)]
        [InlineData("aaa\nbbb\nccc", 5, "ccc", true)]
        [InlineData("aaa\nbbb\nccc", 7, "bbb\nccc", true)]
        [InlineData("aaaaaaaaaa", 4, "aaaa", true)]
        public void KeepKeepsWholeLinesFromTheEnd(string text, int max, string expected, bool trimmed)
        {
            Assert.Equal(expected, OutputTail.Keep(text, max, out bool wasTrimmed));
            Assert.Equal(trimmed, wasTrimmed);
        }

        [Fact]
        public void DeduperCountsAnEntryFromRoslynAndTheErrorListOnce()
        {
            var deduper = new DiagnosticDeduper();
            string file = Path.Combine(Path.GetTempPath(), "p", "A.cs");
            Assert.True(deduper.TryAdd(file, 3, 5, "CS0168"));
            // This entry differs only by a "." segment and a lowercase code, yet matches the
            // Roslyn entry. A new column or code counts as new, and a repeated Error List entry is
            // refused.
            Assert.False(deduper.TryAddErrorList(Path.Combine(Path.GetTempPath(), "p", ".", "A.cs"), 3, 5, "cs0168"));
            Assert.True(deduper.TryAddErrorList(file, 3, 9, "CS0168"));
            Assert.False(deduper.TryAddErrorList(file, 3, 9, "CS0168"));
            Assert.True(deduper.TryAddErrorList(file, 3, 5, "CS0219"));
        }
    }
}
