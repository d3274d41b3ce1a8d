/*
 * Unit checks for small rule classes. They cover the wording of a refused file write and how tool
 * names in either client spelling map to server/tool form and to the galvivo server. They also
 * cover which debugger values get reported and why not, and the budget of debugger evaluations.
 */
using GalviVo.Core.Ide;
using Xunit;

namespace GalviVo.Tests.Library
{
    public class LibraryRulesTests
    {
        [Fact]
        public void FileWriteRefusalTellsReadOnlyFromCancelled()
        {
            // Passing true gives the read-only wording, and passing null gives the cancelled one.
            Assert.Contains("marked read-only", FileWriteRefusal.Describe("a.cs", true));
            Assert.Contains("Do not write the file another way", FileWriteRefusal.Describe("a.cs", true));
            Assert.Contains("cancelled the edit to a.cs", FileWriteRefusal.Describe("a.cs", null));
        }

        [Theory]
        [InlineData("mcp__galvivo__open_file", "galvivo/open_file")]
        [InlineData("@galvivo/open_file", "galvivo/open_file")]
        [InlineData("@other_server/read", "other_server/read")]
        [InlineData("mcp__a__b__c", "a__b/c")]
        public void DisplayNamesComeFromEitherClientSpelling(string toolName, string expected)
        {
            Assert.True(IdeMcpServer.TryDisplayName(toolName, out var display));
            Assert.Equal(expected, display);
        }

        [Fact]
        public void OurServerIsKnownInEitherSpelling()
        {
            Assert.True(IdeMcpServer.TryResolveLocalTool("mcp__galvivo__build_solution", out var local));
            Assert.Equal("build_solution", local);
            // IsOurServer ignores case.
            Assert.True(IdeMcpServer.IsOurServer("GALVIVO"));
            Assert.False(IdeMcpServer.TryResolveLocalTool("mcp__other__build_solution", out _));
            // Both spellings are normalised before comparing, so only a different tool makes
            // NamesSameTool false.
            Assert.True(IdeMcpServer.NamesSameTool("galvivo/run_tests", "@galvivo/run_tests"));
            Assert.False(IdeMcpServer.NamesSameTool("galvivo/run_tests", "mcp__galvivo__open_file"));
        }

        [Theory]
        [InlineData("open_file", "galvivo/open_file")]
        [InlineData("GalviVo/open_file", "galvivo/open_file")]
        [InlineData("other/tool", "other/tool")]
        [InlineData("@galvivo/open_file", "galvivo/open_file")]
        [InlineData("a/b/c", null)]
        [InlineData("a__b", null)]
        [InlineData("@tool", null)]
        [InlineData("  ", null)]
        public void ToolRulesAreNormalisedOrRefused(string name, string expected)
        {
            // The return value and the out rule agree: a refused name leaves the rule empty.
            Assert.Equal(expected != null, IdeMcpServer.TryNormalizeToolRule(name, out var rule));
            Assert.Equal(expected ?? string.Empty, rule);
        }

        [Fact]
        public void DebugValueRulesDecideWhatTheDebuggerReports()
        {
            // Classify takes three flags. All true gives NeedsCode, only the first true gives
            // Value, and a false first flag gives Unavailable.
            Assert.Equal(DebugValueKind.NeedsCode, DebugValueRules.Classify(true, true, true));
            Assert.Equal(DebugValueKind.Value, DebugValueRules.Classify(true, false, false));
            Assert.Equal(DebugValueKind.Unavailable, DebugValueRules.Classify(false, true, false));
            Assert.True(DebugValueRules.MayNeedCode(true, true, false));
            Assert.False(DebugValueRules.MayNeedCode(false, true, false));

            // A summary is refused only when the first two flags hold and the expansion succeeded.
            // An expansion that yielded nothing, or a false first flag, still allows one.
            Assert.False(DebugValueRules.CanReportSummary(true, true, DebugExpansion.Expanded));
            Assert.True(DebugValueRules.CanReportSummary(true, true, DebugExpansion.YieldedNothing));
            Assert.True(DebugValueRules.CanReportSummary(false, true, DebugExpansion.Expanded));

            // WhyNoValue is null only for a Value with the second flag set. Otherwise it names a
            // reason code picked by the kind and the third flag.
            Assert.Null(DebugValueRules.WhyNoValue(DebugValueKind.Value, true, false));
            Assert.Equal("notExpanded", DebugValueRules.WhyNoValue(DebugValueKind.Value, false, true));
            Assert.Equal("notReported", DebugValueRules.WhyNoValue(DebugValueKind.Value, false, false));
            Assert.Equal("needsCode", DebugValueRules.WhyNoValue(DebugValueKind.NeedsCode, false, false));
            Assert.Equal("notReadable", DebugValueRules.WhyNoValue(DebugValueKind.Refused, false, false));
        }

        [Fact]
        public void DebugValueRulesReadTypesAndClampValues()
        {
            Assert.True(DebugValueRules.IsSummarizedArray("int[]"));
            Assert.True(DebugValueRules.IsSummarizedArray("object {System.Int32[]}"));
            // Jagged arrays and string arrays are not summarised, and a runtime type in braces is
            // read through.
            Assert.False(DebugValueRules.IsSummarizedArray("int[][]"));
            Assert.False(DebugValueRules.IsSummarizedArray("string[]"));
            Assert.Equal("System.String", DebugValueRules.RuntimeTypeName("object {System.String}"));
            // RuntimeTypeName trims its input, keeps empty braces whole and turns a blank string
            // into null.
            Assert.Equal("object { }", DebugValueRules.RuntimeTypeName(" object { } "));
            Assert.Null(DebugValueRules.RuntimeTypeName("  "));
            Assert.False(DebugValueRules.IsRealMember(new DebugEvaluationChild { Name = "Raw View" }));

            // ClampValue keeps up to 1000 characters. For 1234 it keeps the first 1000 and counts
            // the 234 dropped ones in the suffix.
            Assert.Equal(new string('a', 1000), DebugValueRules.ClampValue(new string('a', 1000)));
            Assert.Equal(new string('a', 1000) + "… (+234 more characters)", DebugValueRules.ClampValue(new string('a', 1234)));
        }

        [Fact]
        public void DebugEvalBudgetRefusesAndCountsOnceSpent()
        {
            var budget = new DebugEvalBudget();
            // The budget allows 64 evaluations. Each later TryTake fails and is counted in
            // Skipped, so two refusals give 2.
            for (int i = 0; i < 64; i++) Assert.True(budget.TryTake());
            Assert.True(budget.Exhausted);
            Assert.False(budget.TryTake());
            Assert.False(budget.TryTake());
            Assert.Equal(2, budget.Skipped);
        }
    }
}
