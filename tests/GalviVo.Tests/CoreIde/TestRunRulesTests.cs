/*
 * Tests how test projects are recognised and how runs are filtered. TestProjects.Classify reads
 * each project file to choose a run kind and a filter dialect. TestRunCommands checks a filter
 * against that dialect and builds the filter expression. Project files are written into a
 * per-instance temporary folder that Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using GalviVo.Core.Ide;
using Xunit;

namespace GalviVo.Tests.CoreIde
{
    public class TestRunRulesTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "gv-tr-" + Guid.NewGuid().ToString("N"));

        public TestRunRulesTests() => Directory.CreateDirectory(_root);

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Writes name.csproj under the root, either as an SDK-style project or as a ToolsVersion
        /// project in the MSBuild namespace, wraps body unchanged, and returns the path.
        /// </summary>
        private string Project(string name, string body, bool sdk = true)
        {
            string path = Path.Combine(_root, name + ".csproj");
            File.WriteAllText(path, sdk
                ? "<Project Sdk=\"Microsoft.NET.Sdk\">" + body + "</Project>"
                : "<Project ToolsVersion=\"15.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">" + body + "</Project>");
            return path;
        }

        [Fact]
        public void ClassifyReadsKindAndDialectFromTheProjectFile()
        {
            // Each kind and dialect comes from references and properties. xunit with
            // Microsoft.NET.Test.Sdk gives VsTest and XUnit. The MSTest runner property gives
            // Microsoft Testing Platform and MSTest. xunit.v3 and TUnit get dialect None. A legacy
            // project referencing nunit.framework is LegacyDotNetFramework with NUnit.
            var paths = new[]
            {
                Project("X", "<ItemGroup><PackageReference Include=\"Microsoft.NET.Test.Sdk\" /><PackageReference Include=\"xunit\" /></ItemGroup>"),
                Project("M", "<PropertyGroup><EnableMSTestRunner>true</EnableMSTestRunner></PropertyGroup><ItemGroup><PackageReference Include=\"MSTest\" /></ItemGroup>"),
                Project("V3", "<PropertyGroup><UseMicrosoftTestingPlatformRunner>true</UseMicrosoftTestingPlatformRunner></PropertyGroup><ItemGroup><PackageReference Include=\"xunit.v3\" /></ItemGroup>"),
                Project("T", "<ItemGroup><PackageReference Include=\"Microsoft.NET.Test.Sdk\" /><PackageReference Include=\"TUnit\" /></ItemGroup>"),
                Project("N", "<ItemGroup><Reference Include=\"nunit.framework, Version=3.13.0.0\" /></ItemGroup>", sdk: false),
                Project("Lib", "<ItemGroup><PackageReference Include=\"xunit.abstractions\" /></ItemGroup>"),
                Path.Combine(_root, "Missing.csproj"),
            };
            var found = TestProjects.Classify(paths).ToDictionary(t => Path.GetFileNameWithoutExtension(t.ProjectFile), t => (t.Kind, t.Dialect));
            Assert.Equal((TestProjectKind.VsTest, FilterDialect.XUnit), found["X"]);
            Assert.Equal((TestProjectKind.MicrosoftTestingPlatform, FilterDialect.MSTest), found["M"]);
            Assert.Equal((TestProjectKind.MicrosoftTestingPlatform, FilterDialect.None), found["V3"]);
            Assert.Equal((TestProjectKind.VsTest, FilterDialect.None), found["T"]);
            Assert.Equal((TestProjectKind.LegacyDotNetFramework, FilterDialect.NUnit), found["N"]);
            // Lib, which only references xunit.abstractions, and the missing file are both left
            // out, leaving five of the seven paths.
            Assert.Equal(5, found.Count);
        }

        /// <summary>
        /// An argument list in a test name is refused for XUnit but accepted for NUnit. A plain
        /// name passes for MSTest.
        /// </summary>
        [Theory]
        [InlineData("Ns.T.Case(1,2)", FilterDialect.XUnit, "has arguments")]
        [InlineData("Ns.T.Case(1,2)", FilterDialect.NUnit, null)]
        [InlineData("Ns.T.Case", FilterDialect.MSTest, null)]
        public void RefuseFilterValueRefusesWhatTheDialectCannotTake(string name, FilterDialect dialect, string expected)
        {
            string message = TestRunCommands.RefuseFilterValue(new TestFilterSpec(new[] { name }), dialect);
            if (expected == null) Assert.Null(message); else Assert.Contains(expected, message);
        }

        [Fact]
        public void FilterExpressionJoinsNamesAndEscapesArguments()
        {
            // Each name becomes a FullyQualifiedName~ term, the terms are joined with |, and
            // parentheses are escaped with backslashes. An empty spec yields null.
            var spec = new TestFilterSpec(new[] { "A", "B(1)" });
            Assert.Equal(@"FullyQualifiedName~A|FullyQualifiedName~B\(1\)", TestRunCommands.FilterExpression(spec));
            Assert.Null(TestRunCommands.FilterExpression(TestFilterSpec.Empty));
        }
    }
}
