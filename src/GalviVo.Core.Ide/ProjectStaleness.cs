using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace GalviVo.Core.Ide
{
    /// <summary>How a project says which sources it compiles.</summary>
    public enum ProjectStyle
    {
        /// <summary>An SDK-style project that globs its folder: a new source there is compiled once the project is re-read.</summary>
        Sdk,
        /// <summary>A project that lists each compiled file (old-style, or SDK-style with default compile items off).</summary>
        Legacy,
    }

    /// <summary>What the staleness probe tells the agent after a build.</summary>
    public sealed record ProjectStalenessNote(string Message);

    /// <summary>A loaded project file the agent edited, which Visual Studio has not re-read.</summary>
    public sealed record StaleProjectFile(string Path);

    /// <summary>An import (.props, .targets) the agent edited, with the loaded projects under its folder.</summary>
    public sealed record StaleImportFile(string Path, IReadOnlyList<string> Importers);

    /// <summary>
    /// A source the agent wrote that no loaded project lists: its owner is the innermost loaded
    /// project whose folder holds it (null when none does), with that project's style when known,
    /// and whether the build compiled it anyway (null when unknown).
    /// </summary>
    public sealed record OrphanedSourceFile(string Path, string OwnerProject, ProjectStyle? OwnerStyle, bool? Compiled);

    /// <summary>Classifies the files the agent wrote and words what a build missed because of them.</summary>
    public static class ProjectStaleness
    {
        private static readonly string[] ProjectExtensions = { ".csproj", ".vbproj", ".fsproj", ".vcxproj" };
        private static readonly string[] ImportExtensions = { ".props", ".targets" };
        private static readonly string[] SourceExtensions = { ".cs", ".vb" };

        public static bool IsProjectFile(string path) => HasExtension(path, ProjectExtensions);

        /// <summary>MSBuild imports such as Directory.Build.props or a shared .targets file.</summary>
        public static bool IsImportFile(string path) => HasExtension(path, ImportExtensions);

        /// <summary>A file a project compiles by default (C#, Visual Basic).</summary>
        public static bool IsCompiledSource(string path) => HasExtension(path, SourceExtensions);

        /// <summary>
        /// The style of the project file on disk, or null when it cannot be read. An SDK project
        /// that sets EnableDefaultCompileItems or EnableDefaultItems to false lists its sources
        /// like an old-style one.
        /// </summary>
        public static ProjectStyle? ReadStyle(string projectFile)
        {
            try
            {
                XElement root = XDocument.Load(projectFile).Root;
                if (root == null) return null;
                bool sdk = root.Attribute("Sdk") != null
                    || root.Elements().Any(e => e.Name.LocalName == "Sdk" || (e.Name.LocalName == "Import" && e.Attribute("Sdk") != null));
                bool listsItems = root.Descendants().Any(e =>
                    (e.Name.LocalName == "EnableDefaultCompileItems" || e.Name.LocalName == "EnableDefaultItems")
                    && string.Equals(e.Value.Trim(), "false", StringComparison.OrdinalIgnoreCase));
                return sdk && !listsItems ? ProjectStyle.Sdk : ProjectStyle.Legacy;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// One note per stale project, per edited import, and per owner of orphaned sources, each
        /// saying what the build missed and what brings it in (a reload, an added item, a rebuild).
        /// </summary>
        public static IReadOnlyList<ProjectStalenessNote> Describe(IReadOnlyList<OrphanedSourceFile> orphans, IReadOnlyList<StaleProjectFile> staleProjects, IReadOnlyList<StaleImportFile> imports)
        {
            var notes = new List<ProjectStalenessNote>();
            foreach (StaleProjectFile project in staleProjects ?? Array.Empty<StaleProjectFile>())
            {
                notes.Add(new ProjectStalenessNote($"{FileName(project.Path)} was edited, but Visual Studio still holds the project as it was loaded, so this build did not use the edit. Reload the project (or ask the user to), then build again."));
            }
            foreach (StaleImportFile import in imports ?? Array.Empty<StaleImportFile>())
            {
                notes.Add(new ProjectStalenessNote($"{FileName(import.Path)} was edited, but the projects importing it ({string.Join(", ", import.Importers.Select(FileName))}) were loaded before the edit, so this build used its old contents. Reload those projects (or the solution), then build again."));
            }
            // One note per owner (and outcome) keeps several new files of one project in one line.
            foreach (var group in (orphans ?? Array.Empty<OrphanedSourceFile>()).GroupBy(o => (Owner: o.OwnerProject ?? string.Empty, o.OwnerStyle, o.Compiled)))
            {
                notes.Add(new ProjectStalenessNote(DescribeOrphans(group.ToList(), group.Key.Owner.Length == 0 ? null : group.Key.Owner, group.Key.OwnerStyle, group.Key.Compiled)));
            }
            return notes;
        }

        private static string DescribeOrphans(List<OrphanedSourceFile> files, string owner, ProjectStyle? style, bool? compiled)
        {
            if (owner == null)
            {
                string paths = string.Join(", ", files.Select(f => f.Path));
                return $"{paths} {(files.Count == 1 ? "is" : "are")} in no loaded project, so this build did not compile {Them(files)}. Add {Them(files)} to a project (or move {Them(files)} into a project's folder), then build again.";
            }
            string ownerDir = Path.GetDirectoryName(owner);
            string names = string.Join(", ", files.Select(f => WorkspacePath.Relative(f.Path, ownerDir)));
            string isAre = files.Count == 1 ? "is" : "are";
            string project = FileName(owner);
            if (compiled == true)
                return $"{names} compiled in this build, but {isAre} not in {project} as Visual Studio loaded it, so the IDE's diagnostics, navigation and refactorings do not see {Them(files)}. Reload {project} to pick {Them(files)} up.";
            switch (style)
            {
                case ProjectStyle.Sdk:
                    return $"{names} {isAre} in {project}'s folder, which it compiles as a whole, but Visual Studio has not picked {Them(files)} up yet, so this build did not compile {Them(files)}. Reload {project}, then build again.";
                case ProjectStyle.Legacy:
                    string items = string.Join(" ", files.Select(f => $"<Compile Include=\"{WorkspacePath.Relative(f.Path, ownerDir)}\" />"));
                    return $"{names} {isAre} in {project}'s folder, but {project} lists each file it compiles and not {(files.Count == 1 ? "this one" : "these")}, so this build did not compile {Them(files)}. Add {items} to {project}, reload it, then build again.";
                default:
                    return $"{names} {isAre} in {project}'s folder but not in the project as Visual Studio loaded it, so this build did not compile {Them(files)}. Add {Them(files)} to {project} or reload it, then build again.";
            }
        }

        private static string Them(List<OrphanedSourceFile> files) => files.Count == 1 ? "it" : "them";

        private static string FileName(string path) => Path.GetFileName(path);

        private static bool HasExtension(string path, string[] extensions)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string extension = Path.GetExtension(path.Trim());
            return extensions.Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
        }
    }
}
