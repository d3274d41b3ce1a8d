using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GalviVo.Core.Ide
{
    /// <summary>How a test project is run.</summary>
    public enum TestProjectKind
    {
        /// <summary>Opted into the Microsoft Testing Platform runner.</summary>
        MicrosoftTestingPlatform,
        /// <summary>An SDK-style project referencing Microsoft.NET.Test.Sdk (VSTest).</summary>
        VsTest,
        /// <summary>An old-style .NET Framework test project, run through vstest.console.</summary>
        LegacyDotNetFramework,
    }

    /// <summary>Whose test-filter expression a project takes; None when its framework's filter option is unknown.</summary>
    public enum FilterDialect
    {
        None,
        XUnit,
        NUnit,
        MSTest,
    }

    /// <summary>One test project of the solution, as <see cref="TestProjects.Classify"/> found it.</summary>
    public sealed record TestProject(string ProjectFile, TestProjectKind Kind, FilterDialect Dialect);

    /// <summary>Which tests run_tests runs: names (parts of fully qualified test names, any of them); empty runs all.</summary>
    public sealed class TestFilterSpec
    {
        public static readonly TestFilterSpec Empty = new TestFilterSpec(Array.Empty<string>());

        public TestFilterSpec(IReadOnlyList<string> names)
        {
            Names = names ?? Array.Empty<string>();
        }

        public IReadOnlyList<string> Names { get; }

        public bool IsEmpty => Names.Count == 0;

        /// <summary>"name~A or name~B", or "(none)".</summary>
        public string Describe()
        {
            return IsEmpty ? "(none)" : string.Join(" or ", Names.Select(n => "name~" + n));
        }
    }

    /// <summary>Finds the test projects among a solution's project files by reading each file.</summary>
    public static class TestProjects
    {
        // The project type Visual Studio gives old-style test projects.
        private const string LegacyTestProjectType = "3AC096D0-A1C2-E12C-1390-A8335801FDAB";

        /// <summary>The test projects among <paramref name="projectPaths"/>; a file that cannot be read is left out.</summary>
        public static IReadOnlyList<TestProject> Classify(IEnumerable<string> projectPaths)
        {
            var found = new List<TestProject>();
            foreach (string path in projectPaths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                XDocument doc;
                try { doc = XDocument.Load(path); }
                catch (Exception) { continue; }
                var project = doc.Root;
                if (project == null) continue;
                var references = Referenced(doc, path);
                string Property(string name) => project.Descendants().LastOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
                bool Opted(string name) => string.Equals(Property(name), "true", StringComparison.OrdinalIgnoreCase);

                FilterDialect dialect = references.Any(r => r.StartsWith("xunit", StringComparison.OrdinalIgnoreCase)) ? FilterDialect.XUnit
                    : references.Any(r => r.Equals("NUnit", StringComparison.OrdinalIgnoreCase) || r.Equals("nunit.framework", StringComparison.OrdinalIgnoreCase)) ? FilterDialect.NUnit
                    : references.Any(r => r.StartsWith("MSTest", StringComparison.OrdinalIgnoreCase) || r.StartsWith("Microsoft.VisualStudio.QualityTools.UnitTestFramework", StringComparison.OrdinalIgnoreCase)) ? FilterDialect.MSTest
                    : FilterDialect.None;
                bool sdkStyle = project.Attribute("Sdk") != null || project.Elements().Any(e => e.Name.LocalName == "Sdk");

                if (sdkStyle && (Opted("TestingPlatformDotnetTestSupport") || Opted("UseMicrosoftTestingPlatformRunner")
                    || Opted("EnableMSTestRunner") || Opted("EnableNUnitRunner") || Opted("IsTestingPlatformApplication")))
                {
                    // xunit.v3 under the platform takes its own --filter-* options, not the expression.
                    found.Add(new TestProject(path, TestProjectKind.MicrosoftTestingPlatform, references.Contains("xunit.v3", StringComparer.OrdinalIgnoreCase) ? FilterDialect.None : dialect));
                }
                else if (sdkStyle && references.Contains("Microsoft.NET.Test.Sdk", StringComparer.OrdinalIgnoreCase))
                {
                    found.Add(new TestProject(path, TestProjectKind.VsTest, dialect));
                }
                else if (!sdkStyle && (dialect != FilterDialect.None
                    || (Property("ProjectTypeGuids") ?? string.Empty).IndexOf(LegacyTestProjectType, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    found.Add(new TestProject(path, TestProjectKind.LegacyDotNetFramework, dialect));
                }
            }
            return found;
        }

        // Package and assembly names the project uses, with a legacy project's packages.config.
        private static List<string> Referenced(XDocument doc, string path)
        {
            var names = doc.Descendants()
                .Where(e => e.Name.LocalName == "PackageReference" || e.Name.LocalName == "Reference")
                .Select(e => ((string)e.Attribute("Include") ?? string.Empty).Split(',')[0].Trim())
                .ToList();
            string packages = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, "packages.config");
            if (File.Exists(packages))
            {
                try { names.AddRange(XDocument.Load(packages).Descendants("package").Select(e => (string)e.Attribute("id") ?? string.Empty)); }
                catch (Exception) { }
            }
            return names;
        }
    }

    /// <summary>The test-filter rules and the command lines of a run.</summary>
    public static class TestRunCommands
    {
        // What the filter expression reads as operators; a name never holds them.
        private static readonly char[] Operators = { '&', '|', '!', '=', '~', '\\' };

        /// <summary>Why the filter cannot be given to a project of this dialect, or null when it can.</summary>
        public static string RefuseFilterValue(TestFilterSpec spec, FilterDialect dialect)
        {
            if (spec == null || spec.IsEmpty) return null;
            foreach (string value in spec.Names)
            {
                int op = value.IndexOfAny(Operators);
                if (op >= 0)
                    return $"the filter value '{value}' contains '{value[op]}', which the test filter reads as an operator. Pass plain test names (several are run as any of them).";
                // Only NUnit puts a test case's arguments into its fully qualified name.
                if (dialect != FilterDialect.NUnit && value.IndexOfAny(new[] { '(', ')' }) >= 0)
                    return $"the filter value '{value}' has arguments, but {dialect} test names do not carry them, so it would match nothing. Pass the test method's name to run all its cases.";
            }
            return null;
        }

        /// <summary>The VSTest filter expression for the spec, or null when it is empty.</summary>
        public static string FilterExpression(TestFilterSpec spec)
        {
            if (spec == null || spec.IsEmpty) return null;
            return string.Join("|", spec.Names.Select(n => "FullyQualifiedName~" + Regex.Replace(n, @"[()]", @"\$0")));
        }

        /// <summary>One argument quoted for a Windows-style command line.</summary>
        public static string Quote(string argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '"', '\t', ';', '&', '|', '(', ')' }) < 0) return argument;
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }
    }

    /// <summary>The counts and failures a TRX results file holds.</summary>
    public sealed class TrxReport
    {
        public int Total { get; private set; }
        public int Passed { get; private set; }
        public int Failed { get; private set; }
        public int Skipped { get; private set; }
        public List<TrxFailure> Failures { get; } = new List<TrxFailure>();

        /// <summary>Reads the file; a stack frame "in path:line N" gives where it failed and where the test is.</summary>
        public static TrxReport Read(string path)
        {
            var doc = XDocument.Load(path);
            var report = new TrxReport();
            var methods = doc.Descendants().Where(e => e.Name.LocalName == "UnitTest")
                .ToDictionary(e => (string)e.Attribute("id") ?? string.Empty, e => e.Elements().FirstOrDefault(c => c.Name.LocalName == "TestMethod"));
            foreach (var result in doc.Descendants().Where(e => e.Name.LocalName == "UnitTestResult"))
            {
                report.Total++;
                string outcome = (string)result.Attribute("outcome");
                if (outcome == "Passed") { report.Passed++; continue; }
                if (outcome != "Failed" && outcome != "Error" && outcome != "Timeout" && outcome != "Aborted") { report.Skipped++; continue; }
                report.Failed++;
                string Text(string name) => result.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
                var frames = Regex.Matches(Text("StackTrace") ?? string.Empty, @"at (?<method>[^\r\n(]+)\([^\r\n]*?\) in (?<file>[^\r\n]+):line (?<line>\d+)").Cast<Match>().ToList();
                methods.TryGetValue((string)result.Attribute("testId") ?? string.Empty, out var method);
                string testMethod = method == null ? null : (string)method.Attribute("className") + "." + (string)method.Attribute("name");
                var own = frames.FirstOrDefault(m => testMethod != null && m.Groups["method"].Value.Trim() == testMethod);
                report.Failures.Add(new TrxFailure((string)result.Attribute("testName"), Text("Message"),
                    frames.Count > 0 ? frames[0].Groups["file"].Value : null, frames.Count > 0 ? int.Parse(frames[0].Groups["line"].Value) : 0,
                    own?.Groups["file"].Value, own == null ? 0 : int.Parse(own.Groups["line"].Value)));
            }
            return report;
        }
    }

    /// <summary>One failed test: where it failed (the innermost frame with source) and where the test is.</summary>
    public sealed record TrxFailure(string Name, string Message, string File, int Line, string TestFile, int TestLine);
}
