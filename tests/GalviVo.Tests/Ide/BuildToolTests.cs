/*
 * Drives the build_solution tool end to end against the sample solution run by SampleHost. It
 * checks the JSON for a clean build with a staleness note, for a project that fails to compile,
 * and for bad arguments. The tests share the SampleHost xUnit collection, so they do not run in
 * parallel, and each creates and disposes its own host.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GalviVo.Tests.Ide
{
    [Collection(SampleHost.Collection)]
    public class BuildToolTests
    {
        [Fact]
        public void BuildSolutionReportsAnAddedErrorAndAStaleSource()
        {
            using var sample = new SampleHost();
            // A source the agent wrote beside the projects, which no project compiles: the chat's
            // edit event notes it in the journal the build reads.
            string loose = sample.PathOf("Loose.cs");
            File.WriteAllText(loose, "class Loose { }");
            sample.Deliver(new GalviVo.Ipc.AgentEventDto { Type = "edit", Path = "Loose.cs", OldText = "", NewText = "class Loose { }" });
            var built = sample.CallJson("build_solution", "{}", out bool isError);
            Assert.False(isError);
            Assert.True(built.GetProperty("succeeded").GetBoolean());
            Assert.Equal(1, built.GetProperty("warnings").GetInt32());
            // The note names the loose file by its full path.
            Assert.StartsWith(loose + " is in no loaded project", built.GetProperty("notes")[0].GetString());

            string shapes = sample.PathOf("Sample.Lib/Shapes.cs");
            // The appended class assigns a string to an int field, a compile error in Sample.Lib.
            // Building that project alone fails, with one error in Shapes.cs.
            File.AppendAllText(shapes, "\nnamespace Sample.Lib { class Broken { int x = \"text\"; } }\n");
            var failed = sample.CallJson("build_solution", "{\"project\":\"Sample.Lib\"}", out isError);
            Assert.True(isError);
            Assert.Equal("Sample.Lib", failed.GetProperty("project").GetString());
            var error = failed.GetProperty("diagnostics").EnumerateArray().First();
            Assert.Equal("error", error.GetProperty("severity").GetString());
            Assert.Equal(shapes, error.GetProperty("file").GetString());
            Assert.Equal(1, failed.GetProperty("errors").GetInt32());
        }

        [Fact]
        public void BuildSolutionRefusesBadArguments()
        {
            using var sample = new SampleHost();
            // Malformed JSON is refused. An unknown project name is refused with a list of the
            // solution's projects.
            Assert.Contains("arguments were not valid JSON", sample.Call("build_solution", "[").Text);
            var result = sample.Call("build_solution", "{\"project\":\"Nope\"}");
            Assert.True(result.IsError);
            Assert.Contains("no project named 'Nope' in the solution; its projects are: Sample.Lib, Sample.Tests", result.Text);
        }
    }
}
