/*
 * Exercises the Roslyn-backed tools against the sample solution. It covers diagnostics, symbol
 * search, references, implementations and overrides, renaming, and code fixes, along with the
 * refusals each gives for bad arguments. Most results are read as JSON through CallJson. Rename
 * and code fix are checked by reading the rewritten files from disk. One test also starts a host
 * with no Roslyn workspace, where get_diagnostics reads the Error List instead.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using GalviVo.Ide;
using Xunit;

namespace GalviVo.Tests.Ide
{
    [Collection(SampleHost.Collection)]
    public class RoslynToolTests
    {
        /// <summary>
        /// Collects one string property from each element of a JSON array, in array order.
        /// </summary>
        private static string[] Strings(JsonElement array, string property) =>
            array.EnumerateArray().Select(e => e.GetProperty(property).GetString()).ToArray();

        [Fact]
        public void GetDiagnosticsReportsTheUnusedVariableAndNotesAnUnmatchedFile()
        {
            using var sample = new SampleHost();
            var payload = sample.CallJson("get_diagnostics", "{}", out bool isError);
            Assert.False(isError);
            // Single asserts there is exactly one CS0168 item, a warning in Shapes.cs, and the
            // errors count confirms the sample has no errors.
            var unused = payload.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("code").GetString() == "CS0168");
            Assert.Equal("warning", unused.GetProperty("severity").GetString());
            Assert.Equal(sample.PathOf("Sample.Lib/Shapes.cs"), unused.GetProperty("file").GetString());
            Assert.Equal(0, payload.GetProperty("errors").GetInt32());

            // A fragment matching no file gives zero items and an explanatory note rather than an
            // error.
            payload = sample.CallJson("get_diagnostics", "{\"file\":\"Nowhere.cs\"}", out _);
            Assert.Equal(0, payload.GetProperty("total").GetInt32());
            Assert.Contains("no file in the solution matches 'Nowhere.cs'", payload.GetProperty("note").GetString());

            // Without a Roslyn workspace the Error List is the only source: the build's warning is read from it.
            sample.Call("build_solution", "{}");
            // The host is created with null in place of a workspace. The build just above leaves
            // one warning in the Error List, which becomes the only item, tagged errorList.
            using var listOnly = new GalviVoStart(sample.Host.Dte, null);
            var listed = sample.Host.JoinableTaskFactory.Run(() => listOnly.Tools.CallAsync("get_diagnostics", "{}", CancellationToken.None));
            using var doc = JsonDocument.Parse(listed.Text);
            Assert.Equal("errorList", doc.RootElement.GetProperty("items").EnumerateArray().Single().GetProperty("source").GetString());
            Assert.Equal(1, doc.RootElement.GetProperty("warnings").GetInt32());
        }

        [Fact]
        public void FindSymbolReferencesAndImplementationsOfTheSample()
        {
            using var sample = new SampleHost();
            // The first IShape match is the interface itself, with its documentation summary and
            // the line it is declared on.
            var symbol = sample.CallJson("find_symbol", "{\"symbol\":\"IShape\"}", out _).GetProperty("matches")[0];
            Assert.Equal("NamedType", symbol.GetProperty("kind").GetString());
            Assert.Equal("Something with an area.", symbol.GetProperty("documentation").GetString());
            Assert.Equal(4, symbol.GetProperty("location").GetProperty("line").GetInt32());
            // A dotted name from a referenced assembly, which find_symbol also searches.
            var framework = sample.CallJson("find_symbol", "{\"symbol\":\"System.String\"}", out _).GetProperty("matches").EnumerateArray().Single();
            // A framework type is found, but its source is reported as unavailable.
            Assert.False(framework.GetProperty("sourceAvailable").GetBoolean());

            // The references include the array creation in the test project's GeometryTests.cs.
            var references = sample.CallJson("find_references", "{\"symbol\":\"IShape\"}", out _).GetProperty("matches")[0].GetProperty("references");
            Assert.Contains(references.EnumerateArray(), r => r.GetProperty("file").GetString().EndsWith("GeometryTests.cs") && r.GetProperty("text").GetString().Contains("new IShape[]"));

            var implementers = sample.CallJson("find_implementations", "{\"symbol\":\"IShape\"}", out _).GetProperty("matches")[0];
            Assert.Equal("implementation", implementers.GetProperty("relation").GetString());
            // Names are cut to their last segment and sorted, so the assertion does not depend on
            // namespace or the order returned.
            Assert.Equal(new[] { "Circle", "Square" }, Strings(implementers.GetProperty("implementations"), "name").Select(n => n.Split('.').Last()).OrderBy(n => n));

            // For a method, the relation is override, and Square's Describe is the only one.
            var overrides = sample.CallJson("find_implementations", "{\"symbol\":\"Shape.Describe\"}", out _).GetProperty("matches").EnumerateArray().Single();
            Assert.Equal("override", overrides.GetProperty("relation").GetString());
            Assert.Contains("Sample.Lib.Square.Describe()", Strings(overrides.GetProperty("implementations"), "name").Single());
        }

        [Fact]
        public void RenameSymbolRewritesTheFilesOnDisk()
        {
            using var sample = new SampleHost();
            // The rename rewrites both the declaration in Sample.Lib and the call site in
            // Sample.Tests on disk.
            var result = sample.Call("rename_symbol", "{\"symbol\":\"Geometry.Total\",\"newName\":\"Sum\"}");
            Assert.False(result.IsError, result.Text);
            Assert.Contains("public static double Sum(IShape[] shapes)", File.ReadAllText(sample.PathOf("Sample.Lib/Shapes.cs")));
            Assert.Contains("Geometry.Sum(", File.ReadAllText(sample.PathOf("Sample.Tests/GeometryTests.cs")));
        }

        [Fact]
        public void ApplyCodeFixRemovesTheUnusedVariable()
        {
            using var sample = new SampleHost();
            // The CS0168 fix chosen by title removes "int unused;" from the file on disk.
            var result = sample.Call("apply_code_fix", "{\"file\":\"Sample.Lib/Shapes.cs\",\"line\":29,\"diagnosticId\":\"CS0168\",\"fixTitle\":\"Remove unused variable\"}");
            Assert.False(result.IsError, result.Text);
            Assert.DoesNotContain("int unused;", File.ReadAllText(sample.PathOf("Sample.Lib/Shapes.cs")));
        }

        [Fact]
        public void RefusesBadArgumentsWithAReason()
        {
            using var sample = new SampleHost();
            // A second Shapes.cs makes the bare file name ambiguous.
            File.WriteAllText(sample.PathOf("Sample.Tests/Shapes.cs"), "namespace Sample.Tests { class Shapes { } }");
            // Refresh makes the workspace pick up the new file, so a bare "Shapes.cs" matches two
            // files.
            sample.Host.Workspace.Refresh();
            var cases = new[]
            {
                ("find_symbol", "{bad", "arguments were not valid JSON"),
                ("find_references", "{}", "the 'symbol' argument is required"),
                ("rename_symbol", "{\"symbol\":\"Describe\",\"newName\":\"Show\"}", "'Describe' is ambiguous (2 matches)"),
                ("rename_symbol", "{\"symbol\":\"Square\",\"newName\":\"class\"}", "'class' is not a valid identifier"),
                ("rename_symbol", "{\"symbol\":\"String\",\"newName\":\"Text\"}", "no source symbol named 'String'"),
                ("get_diagnostics", "{\"minSeverity\":\"loud\"}", "unknown minSeverity 'loud'"),
                ("apply_code_fix", "{\"file\":\"Shapes.cs\",\"line\":1}", "'Shapes.cs' matches 2 files"),
                ("apply_code_fix", "{\"file\":\"Sample.Lib/Shapes.cs\",\"line\":3}", "no diagnostic found on line 3"),
            };
            foreach (var (tool, json, expected) in cases)
            {
                var result = sample.Call(tool, json);
                // The tool and JSON in the message identify which case failed.
                Assert.True(result.IsError, tool + " " + json);
                Assert.Contains(expected, result.Text);
            }
        }
    }
}
