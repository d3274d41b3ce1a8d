/*
 * Runs the run_tests tool on a fresh copy of the sample solution and reads its JSON payload, first
 * for the whole suite and then for tests matching a filter.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace GalviVo.Tests.Ide
{
    [Collection(SampleHost.Collection)]
    public class TestRunToolTests
    {
        [Fact]
        public void RunTestsRunsTheSampleAndThenAFilteredSubset()
        {
            using var sample = new SampleHost();
            var result = sample.Call("run_tests", "{}");
            Assert.False(result.IsError, result.Text);
            var run = JsonDocument.Parse(result.Text).RootElement;
            Assert.Equal("testRun", run.GetProperty("resultKind").GetString());
            // The sample holds two tests and one of them fails, so the run as a whole reports
            // succeeded false.
            Assert.Equal((2, 1, 1, false), (run.GetProperty("total").GetInt32(), run.GetProperty("passed").GetInt32(), run.GetProperty("failed").GetInt32(), run.GetProperty("succeeded").GetBoolean()));
            var failure = run.GetProperty("failures").EnumerateArray().Single();
            Assert.Equal("Sample.Tests.GeometryTests.TotalOfTwoSquares", failure.GetProperty("name").GetString());
            // testFile is an absolute path inside the temporary copy, not in the checked-in
            // sample.
            Assert.Equal(Path.Combine(sample.Root, "Sample.Tests", "GeometryTests.cs"), failure.GetProperty("testFile").GetString());
            Assert.True(File.Exists(run.GetProperty("resultsFile").GetString()));

            // The filter SquareArea leaves one test, and since TotalOfTwoSquares is the failing
            // one, the subset succeeds.
            var filtered = JsonDocument.Parse(sample.Call("run_tests", "{\"filter\":\"SquareArea\"}").Text).RootElement;
            Assert.Equal((1, true), (filtered.GetProperty("total").GetInt32(), filtered.GetProperty("succeeded").GetBoolean()));
        }
    }
}
