/*
 * Pins how DiffSideBuilder works from the file as it is now. It finds the new text, swaps the old
 * text back in for the old side and reports a 1-based line. It gives null when the spot is missing
 * or is not unique without a nearby reported line.
 */
using GalviVo.Core.Ide;
using Xunit;

namespace GalviVo.Tests.Library
{
    public class DiffSideBuilderTests
    {
        [Fact]
        public void OldSideIsRebuiltFromTheCurrentFileInLfEvenForCrlf()
        {
            var sides = DiffSideBuilder.TryBuild("a\r\nX\r\nb", "Y", "X", null);

            // Both sides come back with LF line ends even though the current file uses CRLF.
            Assert.Equal("a\nY\nb", sides.OldSide);
            Assert.Equal("a\nX\nb", sides.NewSide);
            Assert.Equal(2, sides.Line);
        }

        [Fact]
        public void RepeatedHunkNeedsAReportedLineWithinTheTolerance()
        {
            string current = "X\n" + new string('\n', 600) + "X";

            Assert.Null(DiffSideBuilder.TryBuild(current, "Y", "X", null));
            Assert.Equal(602, DiffSideBuilder.TryBuild(current, "Y", "X", 590).Line);
            Assert.Equal(1, DiffSideBuilder.TryBuild(current, "Y", "X", 2).Line);
            Assert.Null(DiffSideBuilder.TryBuild("X" + new string('\n', 600), "Y", "X", 600));
        }

        [Fact]
        public void RefusesWhatCannotBeLocated()
        {
            Assert.Null(DiffSideBuilder.TryBuild("abc", null, "b", null));
            Assert.Null(DiffSideBuilder.TryBuild("abc", "b", "", null));
            Assert.Null(DiffSideBuilder.TryBuild("abc", "x", "abc", null));
            Assert.Null(DiffSideBuilder.TryBuild("abc", "x", "zz", null));
        }

        [Fact]
        public void LocateLineFindsTheHunkOrFallsBack()
        {
            Assert.Equal(3, DiffSideBuilder.LocateLine("a\nb\nX", "Y", "X", null));
            Assert.Equal(2, DiffSideBuilder.LocateLine("a\nX", "a\nY", "a\nX", 7));
            Assert.Equal(7, DiffSideBuilder.LocateLine("a\nb", "Y", "missing", 7));
            Assert.Equal(0, DiffSideBuilder.LocateLine("a\nb", "Y", "missing", null));
        }
    }
}
