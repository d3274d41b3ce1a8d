/*
 * Tests ProjectStaleness and CodeFixScopes. ProjectStaleness classifies written files, reads
 * whether a project is SDK-style or legacy, and turns stale projects, stale imports and orphaned
 * sources into advice notes. CodeFixScopes parses a code fix scope and checks the arguments that
 * scope needs. ReadStyle runs against real temporary files; everything else works on path strings
 * and records.
 */
using System;
using System.IO;
using GalviVo.Core.Ide;
using Xunit;

namespace GalviVo.Tests.CoreIde
{
    public class StalenessAndCodeFixTests
    {
        /// <summary>
        /// Project extensions match case-insensitively (lib.VBPROJ). Directory.Build.props is an
        /// import, not a project. Of these paths only the .cs file counts as compiled source.
        /// </summary>
        [Theory]
        [InlineData("/s/App/App.csproj", true, false, false)]
        [InlineData("/s/Lib/lib.VBPROJ", true, false, false)]
        [InlineData("/s/Directory.Build.props", false, true, false)]
        [InlineData("/s/App/A.cs", false, false, true)]
        [InlineData("/s/App/A.cshtml", false, false, false)]
        public void ClassifiesWrittenFiles(string path, bool project, bool import, bool source)
        {
            Assert.Equal(project, ProjectStaleness.IsProjectFile(path));
            Assert.Equal(import, ProjectStaleness.IsImportFile(path));
            Assert.Equal(source, ProjectStaleness.IsCompiledSource(path));
        }

        /// <summary>
        /// An Sdk attribute or an Sdk element makes a project SDK-style. EnableDefaultCompileItems
        /// set to False, even padded with spaces, makes it Legacy, as does a ToolsVersion project
        /// listing Compile items. Malformed XML yields null without throwing.
        /// </summary>
        [Theory]
        [InlineData("<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net8.0</TargetFramework></PropertyGroup></Project>", ProjectStyle.Sdk)]
        [InlineData("<Project><Sdk Name=\"Microsoft.NET.Sdk\" /></Project>", ProjectStyle.Sdk)]
        [InlineData("<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><EnableDefaultCompileItems> False </EnableDefaultCompileItems></PropertyGroup></Project>", ProjectStyle.Legacy)]
        [InlineData("<Project ToolsVersion=\"15.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><ItemGroup><Compile Include=\"A.cs\" /></ItemGroup></Project>", ProjectStyle.Legacy)]
        [InlineData("<Project", null)]
        public void ReadsAProjectsStyle(string xml, ProjectStyle? expected)
        {
            // The finally deletes the file even when the assertion fails.
            string file = Path.Combine(Path.GetTempPath(), "gv-style-" + Guid.NewGuid().ToString("N") + ".csproj");
            File.WriteAllText(file, xml);
            try { Assert.Equal(expected, ProjectStaleness.ReadStyle(file)); }
            finally { File.Delete(file); }
            // Once deleted, the same path reads as null, so a missing file is not an error either.
            Assert.Null(ProjectStaleness.ReadStyle(file));
        }

        [Fact]
        public void NotesSayWhatIsStaleAndWhatBringsItIn()
        {
            // Notes come in this order: the stale project, then the import, then orphans. The two
            // Old.csproj orphans (legacy, last argument null) share one note, with Compile items
            // relative to the project folder, hence Sub/A.cs. C.cs in the SDK project asks for a
            // reload. D.cs, whose last argument is true, is reported as compiled. Loose.cs has no
            // project and is named by its full path.
            var notes = ProjectStaleness.Describe(
                new[]
                {
                    new OrphanedSourceFile("/s/Old/Sub/A.cs", "/s/Old/Old.csproj", ProjectStyle.Legacy, null),
                    new OrphanedSourceFile("/s/Old/B.cs", "/s/Old/Old.csproj", ProjectStyle.Legacy, null),
                    new OrphanedSourceFile("/s/New/C.cs", "/s/New/New.csproj", ProjectStyle.Sdk, null),
                    new OrphanedSourceFile("/s/New/D.cs", "/s/New/New.csproj", ProjectStyle.Sdk, true),
                    new OrphanedSourceFile("/s/Loose.cs", null, null, null),
                },
                new[] { new StaleProjectFile("/s/App/App.csproj") },
                new[] { new StaleImportFile("/s/Directory.Build.props", new[] { "/s/App/App.csproj", "/s/Old/Old.csproj" }) });

            Assert.Equal(6, notes.Count);
            Assert.Contains("App.csproj was edited", notes[0].Message);
            Assert.Contains("Reload the project", notes[0].Message);
            Assert.Contains("(App.csproj, Old.csproj)", notes[1].Message);
            Assert.Contains("Reload those projects", notes[1].Message);
            // Include paths use the platform separator, so the expected text is built with it.
            string sep = Path.DirectorySeparatorChar.ToString();
            Assert.Contains($"Add <Compile Include=\"Sub{sep}A.cs\" /> <Compile Include=\"B.cs\" /> to Old.csproj", notes[2].Message);
            Assert.Contains("did not compile them", notes[2].Message);
            Assert.Contains("Reload New.csproj, then build again", notes[3].Message);
            Assert.Contains("D.cs compiled in this build", notes[4].Message);
            Assert.Contains("/s/Loose.cs is in no loaded project", notes[5].Message);
            // Empty inputs produce no notes.
            Assert.Empty(ProjectStaleness.Describe(new OrphanedSourceFile[0], new StaleProjectFile[0], new StaleImportFile[0]));
        }

        /// <summary>
        /// Null defaults to Line, and input is trimmed and case-insensitive. An unknown word such
        /// as "file" fails with an error and leaves scope at Line.
        /// </summary>
        [Theory]
        [InlineData(null, true, CodeFixScope.Line)]
        [InlineData(" Document ", true, CodeFixScope.Document)]
        [InlineData("LINE", true, CodeFixScope.Line)]
        [InlineData("file", false, CodeFixScope.Line)]
        public void ParsesTheScope(string text, bool ok, CodeFixScope expected)
        {
            Assert.Equal(ok, CodeFixScopes.TryParse(text, out var scope, out var error));
            Assert.Equal(expected, scope);
            Assert.Equal(ok, error == null);
        }

        [Theory]
        [InlineData(CodeFixScope.Line, 4, null, null)]
        [InlineData(CodeFixScope.Line, 0, "CS0168", "'line' argument is required")]
        [InlineData(CodeFixScope.Line, -2, null, "numbered from 1")]
        [InlineData(CodeFixScope.Document, 0, "CS0168", null)]
        [InlineData(CodeFixScope.Document, 7, " ", "needs a 'diagnosticId'")]
        public void ValidatesTheArgumentsAScopeNeeds(CodeFixScope scope, int line, string id, string expected)
        {
            string error = CodeFixScopes.Validate(scope, line, id);
            if (expected == null) Assert.Null(error);
            else Assert.Contains(expected, error);
        }
    }
}
