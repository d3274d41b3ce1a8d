/*
 * Exercises the editor and debugger tools through SampleHost. It covers opening a file at a line,
 * and setting, listing and clearing breakpoints next to the user's own. It also covers reading
 * debug output, evaluating expressions in a stopped frame, and refusing bad input. Ok asserts that
 * a call succeeded and parses its text as JSON. The last test builds a VsToolCatalog over a DTE
 * with no solution to check the refusals that need one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EnvDTE;
using EnvDTE80;
using GalviVo.Core.Ide;
using GalviVo.Ide;
using Microsoft.VisualStudio.StandIn;
using Xunit;

namespace GalviVo.Tests.Ide
{
    [Collection(SampleHost.Collection)]
    public class DebuggingToolTests
    {
        private static JsonElement Ok(ToolResult result)
        {
            // Passing result.Text as the message shows the tool's error text when the assertion
            // fails.
            Assert.False(result.IsError, result.Text);
            return JsonDocument.Parse(result.Text).RootElement;
        }

        [Fact]
        public void OpenFileOpensTheFileAtTheLine()
        {
            using var sample = new SampleHost();
            var opened = Ok(sample.Call("open_file", "{\"file\":\"Sample.Lib/Shapes.cs\",\"line\":5}"));
            Assert.Equal(Path.Combine(sample.Root, "Sample.Lib", "Shapes.cs"), opened.GetProperty("opened").GetString());
            // The active document's selection shows the caret landed on the requested line.
            Assert.Equal(5, ((TextSelection)sample.Host.Dte.ActiveDocument.Selection).CurrentLine);
        }

        [Fact]
        public void BreakpointsAreSetListedAndClearedLeavingTheUsersOwn()
        {
            using var sample = new SampleHost();
            string shapes = Path.Combine(sample.Root, "Sample.Lib", "Shapes.cs");
            sample.Host.Dte.Debugger.Breakpoints.Add(File: shapes, Line: 12);
            var set = Ok(sample.Call("set_breakpoint", JsonSerializer.Serialize(new { breakpoints = new object[] { new { file = shapes, line = 20, reason = "radius" }, new { file = shapes, line = 12 } } })));
            Assert.Equal("Set 1 of 2 breakpoints; 1 already taken by the user.", set.GetProperty("summary").GetString());
            Assert.Equal(new[] { "set", "conflict" }, set.GetProperty("breakpoints").EnumerateArray().Select(b => b.GetProperty("status").GetString()));

            var listed = Ok(sample.Call("list_breakpoints", "{\"file\":\"Sample.Lib/Shapes.cs\"}"));
            Assert.Equal("2 breakpoints in this file: 1 set by the agent (1 in this conversation).", listed.GetProperty("summary").GetString());

            var cleared = Ok(sample.Call("clear_breakpoints", "{}"));
            Assert.Equal(1, cleared.GetProperty("removedCount").GetInt32());
            Assert.Equal(12, sample.Host.Dte.Debugger.Breakpoints.Cast<Breakpoint>().Single().FileLine);
        }

        [Fact]
        public void GetDebugOutputReturnsTheLastMatchingLines()
        {
            using var sample = new SampleHost();
            // Both needle lines match and tailLines 1 keeps only the last, while matchingLines
            // still reports 2.
            sample.Host.WriteDebugOutput("start\nneedle 1\nother\nneedle 2\n");
            var output = Ok(sample.Call("get_debug_output", "{\"contains\":\"needle\",\"tailLines\":1}"));
            Assert.Equal("needle 2", output.GetProperty("text").GetString());
            Assert.Equal(2, output.GetProperty("matchingLines").GetInt32());
        }

        [Fact]
        public void ExpressionsAreEvaluatedInTheStoppedFrameAndCodeRunsOnlyWhenExecuted()
        {
            using var sample = new SampleHost();
            // BreakAt stops at Shapes.cs:30 in Circle.Area with these locals, the frame the
            // expressions are evaluated in.
            sample.Host.BreakAt(Path.Combine(sample.Root, "Sample.Lib", "Shapes.cs"), 30, "Sample.Lib.Circle.Area",
                new Dictionary<string, object> { ["radius"] = 2.0, ["items"] = new List<int> { 1, 2, 3 } });

            // radius * 2 gives 4 and the list expands to three children. The method call is
            // refused and pointed to execute_expression, so two of three count as evaluated.
            var read = Ok(sample.Call("evaluate_expressions", "{\"expressions\":[\"radius * 2\",\"items\",\"items.Add(4)\"]}"));
            var values = read.GetProperty("expressions").EnumerateArray().ToList();
            Assert.Equal("4", values[0].GetProperty("value").GetString());
            Assert.Equal(3, values[1].GetProperty("children").GetArrayLength());
            Assert.Equal("refused", values[2].GetProperty("kind").GetString());
            Assert.Equal("execute_expression", values[2].GetProperty("callsUnsupported").GetString());
            Assert.Equal("Evaluated 2 of 3 expressions in Shapes.cs:30 (nothing was allowed to run).", read.GetProperty("summary").GetString());

            // The Add runs first, so the following Count sees 4. A frame index past the stack is
            // refused.
            var run = Ok(sample.Call("execute_expression", "{\"expressions\":[\"items.Add(4)\",\"items.Count\"]}"));
            Assert.Equal("4", run.GetProperty("expressions")[1].GetProperty("value").GetString());
            Assert.Contains("frame 2 does not exist", sample.Call("evaluate_expressions", "{\"expressions\":[\"radius\"],\"frame\":2}").Text);
        }

        /// <summary>
        /// Malformed or wrongly typed JSON, missing fields, evaluating while not stopped, a zero
        /// tail, an unknown scope, and a filter with an operator each give an error containing the
        /// text shown.
        /// </summary>
        [Theory]
        [InlineData("set_breakpoint", "{\"file\":", "not valid JSON")]
        [InlineData("list_breakpoints", "[1]", "not valid JSON")]
        [InlineData("set_breakpoint", "{\"breakpoints\":[{\"line\":3}]}", "has no 'file'")]
        [InlineData("open_file", "{}", "missing required 'file'")]
        [InlineData("evaluate_expressions", "{}", "at least one expression")]
        [InlineData("evaluate_expressions", "{\"expressions\":[\"radius\"]}", "not stopped")]
        [InlineData("get_debug_output", "{\"tailLines\":0}", "tailLines was 0")]
        [InlineData("clear_breakpoints", "{\"scope\":\"mine\"}", "unknown scope 'mine'")]
        [InlineData("run_tests", "{\"filter\":\"A|B\"}", "reads as an operator")]
        [InlineData("run_tests", "{\"filter\":3}", "not valid JSON")]
        public void ToolsRefuseBadArgumentsAndARunningDebugger(string tool, string arguments, string expected)
        {
            using var sample = new SampleHost();
            var result = sample.Call(tool, arguments);
            Assert.True(result.IsError);
            Assert.Contains(expected, result.Text);
        }

        [Theory]
        [InlineData("run_tests", "{}", "no solution is open")]
        [InlineData("open_file", "{\"file\":\"Shapes.cs\"}", "there is no working directory or solution")]
        public void WithoutASolutionPathsAndTestRunsAreRefused(string tool, string arguments, string expected)
        {
            using var sample = new SampleHost();
            // The DTE's Solution is null, so there is no root to resolve a bare file name and no
            // solution to run tests in. The call is run on the host's JoinableTaskFactory.
            var catalog = new VsToolCatalog(Automation.As<DTE2>(new { Solution = (Solution)null }), null, new Microsoft.CodeAnalysis.CodeFixes.CodeFixProvider[0], new FileWriteJournal(), "c");
            var result = sample.Host.JoinableTaskFactory.Run(() => catalog.CallAsync(tool, arguments, default));
            Assert.True(result.IsError);
            Assert.Contains(expected, result.Text);
        }
    }
}
