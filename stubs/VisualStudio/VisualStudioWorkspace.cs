// Stands in for Visual Studio (the host): its Roslyn workspace over the open solution, read without
// MSBuild (.sln → .csproj: SDK globbing or Compile items, project references, the target framework's
// reference assemblies, package references found in the NuGet cache). Applied changes reach the files.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Host.Mef;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.StandIn;

namespace Microsoft.VisualStudio.LanguageServices
{
    /// <summary>
    /// Builds a Roslyn solution from a .sln by reading each listed .csproj as plain XML. Each
    /// project's compiled .cs files become its documents, and its project references point by full
    /// path at the other projects the solution lists. Its metadata references come from the target
    /// framework's reference assemblies and from package assemblies found in the NuGet cache.
    /// Properties such as OutputType, LangVersion, Nullable, NoWarn and DefineConstants set the
    /// compilation and parse options. Metadata references sit in a static cache keyed by file path,
    /// so a later host reuses them. Edits applied to the workspace are written to the files, and
    /// Refresh takes disk changes back in.
    /// </summary>
    public class VisualStudioWorkspace : Workspace
    {
        private static readonly ConcurrentDictionary<string, MetadataReference> Metadata = new ConcurrentDictionary<string, MetadataReference>(StringComparer.OrdinalIgnoreCase);

        internal VisualStudioWorkspace(string solutionFile) : base(MefHostServices.DefaultHost, WorkspaceKind.Host)
        {
            var entries = ProjectFile.InSolution(solutionFile);
            var ids = entries.ToDictionary(e => e.Path, e => ProjectId.CreateNewId(e.Name), StringComparer.OrdinalIgnoreCase);
            OnSolutionAdded(SolutionInfo.Create(SolutionId.CreateNewId(), VersionStamp.Create(), solutionFile, entries.Select(e => Load(e.Name, new ProjectFile(e.Path), ids))));
        }

        /// <summary>
        /// Only text edits to existing documents can be applied here, whereas Visual Studio's
        /// workspace also accepts other kinds of change, such as adding or removing documents.
        /// </summary>
        public override bool CanApplyChange(ApplyChangesKind feature) => feature == ApplyChangesKind.ChangeDocument;

        protected override void ApplyDocumentTextChanged(DocumentId documentId, SourceText text)
        {
            string path = CurrentSolution.GetDocument(documentId)?.FilePath;
            // The text goes straight to the file, in its own encoding or else UTF-8 without a byte
            // order mark. In Visual Studio, an edit to an open document stays in the editor buffer
            // until it is saved.
            if (path != null) File.WriteAllText(path, text.ToString(), text.Encoding ?? new UTF8Encoding(false));
            OnDocumentTextChanged(documentId, text, PreservationMode.PreserveValue);
        }

        /// <summary>Takes in the source files edited, added or deleted on disk (the host does this before each build).</summary>
        public void Refresh()
        {
            // Visual Studio's workspace has no such method, because its project system pushes file
            // changes in by itself. Here the workspace keeps the texts read when it was created,
            // or at the last Refresh, until Refresh runs again.
            foreach (Project project in CurrentSolution.Projects)
            {
                var wanted = new HashSet<string>(new ProjectFile(project.FilePath).CompileFiles(), StringComparer.OrdinalIgnoreCase);
                foreach (Document document in project.Documents)
                {
                    if (!wanted.Remove(document.FilePath)) OnDocumentRemoved(document.Id);
                    else if (ReadText(document.FilePath) is var disk && !document.GetTextAsync().Result.ContentEquals(disk)) OnDocumentTextChanged(document.Id, disk, PreservationMode.PreserveValue);
                }
                foreach (string path in wanted) OnDocumentAdded(DocumentFor(project.Id, path));
            }
        }

        private static ProjectInfo Load(string name, ProjectFile project, Dictionary<string, ProjectId> ids)
        {
            ProjectId id = ids[project.FullName];
            string tfm = project.Prop("TargetFramework") ?? project.Prop("TargetFrameworks")?.Split(';')[0] ?? "net" + (project.Prop("TargetFrameworkVersion") ?? "v4.8").TrimStart('v').Replace(".", "");
            var references = ReferencePaths.Framework(tfm).Concat(ReferencePaths.Packages(project.Packages(), tfm)).Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase).Select(p => Metadata.GetOrAdd(p, f => MetadataReference.CreateFromFile(f)));
            var projectReferences = project.ReferencedProjects(new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Where(ids.ContainsKey).Select(p => new ProjectReference(ids[p]));
            string output = project.Prop("OutputType") ?? "Library";
            var kind = output == "Exe" ? OutputKind.ConsoleApplication : output == "WinExe" ? OutputKind.WindowsApplication : OutputKind.DynamicallyLinkedLibrary;
            // The SDK's own NoWarn (1701, 1702: assembly version unification) and the project's.
            var noWarn = ("1701;1702;" + project.Prop("NoWarn")).Split(';').Select(w => w.Trim()).Where(w => w.Length > 0).Select(w => char.IsDigit(w[0]) ? "CS" + w.PadLeft(4, '0') : w);
            // A missing or unreadable LangVersion gives Latest, whereas the SDK picks a default
            // version by target framework.
            if (!LanguageVersionFacts.TryParse(project.Prop("LangVersion"), out LanguageVersion language)) language = LanguageVersion.Latest;
            var options = new CSharpCompilationOptions(kind, specificDiagnosticOptions: noWarn.Distinct().ToDictionary(w => w, _ => ReportDiagnostic.Suppress),
                nullableContextOptions: Enum.TryParse(project.Prop("Nullable"), true, out NullableContextOptions nullable) ? nullable : NullableContextOptions.Disable);
            // DEBUG and TRACE are always defined, as in a Debug build, and DefineConstants adds to
            // them whatever its condition, because Prop ignores conditions.
            var parse = new CSharpParseOptions(language, preprocessorSymbols: new[] { "DEBUG", "TRACE" }.Concat((project.Prop("DefineConstants") ?? "").Split(';').Where(d => d.Length > 0)));
            return ProjectInfo.Create(id, VersionStamp.Create(), name, project.Prop("AssemblyName") ?? Path.GetFileNameWithoutExtension(project.FullName), LanguageNames.CSharp,
                filePath: project.FullName, compilationOptions: options, parseOptions: parse, documents: project.CompileFiles().Select(f => DocumentFor(id, f)),
                projectReferences: projectReferences, metadataReferences: references);
        }

        private static DocumentInfo DocumentFor(ProjectId project, string path) =>
            DocumentInfo.Create(DocumentId.CreateNewId(project, path), Path.GetFileName(path), filePath: path, loader: TextLoader.From(TextAndVersion.Create(ReadText(path), VersionStamp.Create(), path)));

        private static SourceText ReadText(string path)
        {
            using (var stream = File.OpenRead(path)) return SourceText.From(stream);
        }
    }
}

namespace Microsoft.VisualStudio.StandIn
{
    /// <summary>A project file read without MSBuild: its properties (conditions ignored) and items.</summary>
    internal sealed class ProjectFile
    {
        private readonly XElement _root;

        internal ProjectFile(string path)
        {
            FullName = Path.GetFullPath(path);
            _root = XDocument.Load(FullName).Root;
        }

        public string FullName { get; }

        private string Dir => Path.GetDirectoryName(FullName);

        /// <summary>The C# projects a solution lists, by name and full path.</summary>
        public static List<(string Name, string Path)> InSolution(string solutionFile) =>
            File.ReadLines(solutionFile).Select(l => Regex.Match(l, "^Project\\(\"[^\"]+\"\\)\\s*=\\s*\"([^\"]+)\",\\s*\"([^\"]+\\.csproj)\"")).Where(m => m.Success)
                .Select(m => (m.Groups[1].Value, Path.GetFullPath(Path.Combine(Path.GetDirectoryName(solutionFile), m.Groups[2].Value.Replace('\\', '/'))))).ToList();

        public string Prop(string name) =>
            _root.Elements().Where(e => e.Name.LocalName == "PropertyGroup").SelectMany(g => g.Elements()).LastOrDefault(e => e.Name.LocalName == name)?.Value.Trim() is string value && value.Length > 0 ? value : null;

        private IEnumerable<string> Items(string kind, string attribute = "Include") =>
            _root.Descendants().Where(e => e.Name.LocalName == kind).Select(e => (string)e.Attribute(attribute)).Where(v => v != null);

        public IEnumerable<(string Id, string Version)> Packages() =>
            _root.Descendants().Where(e => e.Name.LocalName == "PackageReference" && e.Attribute("Include") != null)
                .Select(p => ((string)p.Attribute("Include"), (string)p.Attribute("Version") ?? p.Elements().FirstOrDefault(e => e.Name.LocalName == "Version")?.Value ?? ""));

        /// <summary>Project references, transitively, as full paths.</summary>
        public IEnumerable<string> ReferencedProjects(HashSet<string> seen) =>
            Items("ProjectReference").Select(FullPath).Where(p => File.Exists(p) && seen.Add(p)).ToList().SelectMany(p => new[] { p }.Concat(new ProjectFile(p).ReferencedProjects(seen)));

        /// <summary>The compiled .cs files: SDK default globbing (less bin/, obj/ and dot-folders) unless turned off, then Compile Include and Remove.</summary>
        public List<string> CompileFiles()
        {
            var all = Files(Dir, top: true).ToList();
            bool defaults = _root.Attribute("Sdk") != null && Prop("EnableDefaultCompileItems") != "false";
            var files = (defaults ? Glob(all, "**/*.cs") : Enumerable.Empty<string>()).Concat(Items("Compile").SelectMany(p => Glob(all, p)));
            return files.Except(Items("Compile", "Remove").SelectMany(p => Glob(all, p)), StringComparer.OrdinalIgnoreCase).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private string FullPath(string relative) => Path.GetFullPath(Path.Combine(Dir, relative.Replace('\\', '/')));

        private IEnumerable<string> Glob(List<string> all, string patterns) => patterns.Split(';').Select(p => p.Trim().Replace('\\', '/')).Where(p => p.Length > 0).SelectMany(pattern =>
        {
            if (pattern.IndexOfAny(new[] { '*', '?' }) < 0) return new[] { FullPath(pattern) }.Where(File.Exists);
            var regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*\*/", "(.*/)?").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$", RegexOptions.IgnoreCase);
            return all.Where(f => regex.IsMatch(f.Substring(Dir.Length + 1).Replace('\\', '/')));
        });

        private static IEnumerable<string> Files(string dir, bool top) =>
            Directory.EnumerateFiles(dir).Concat(Directory.EnumerateDirectories(dir).Where(d => !Path.GetFileName(d).StartsWith(".")
                && !(top && new[] { "bin", "obj" }.Contains(Path.GetFileName(d).ToLowerInvariant()))).SelectMany(d => Files(d, false)));
    }

    /// <summary>Where the reference assemblies of a target framework and of packages lie on this machine.</summary>
    internal static class ReferencePaths
    {
        private static readonly Lazy<string> DotnetRoot = new Lazy<string>(() =>
        {
            // DOTNET_ROOT, else the root of the dotnet on PATH: the parent of the folder its SDKs lie in.
            string root = Environment.GetEnvironmentVariable("DOTNET_ROOT");
            if (!string.IsNullOrEmpty(root)) return root;
            try
            {
                using (var dotnet = Process.Start(new ProcessStartInfo("dotnet", "--list-sdks") { RedirectStandardOutput = true, UseShellExecute = false }))
                {
                    Match sdk = Regex.Match(dotnet.StandardOutput.ReadToEnd(), @"\[(.+)\]");
                    return sdk.Success ? Path.GetDirectoryName(sdk.Groups[1].Value.TrimEnd('/', '\\')) : null;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return null; // no dotnet: .NET projects go without framework references
            }
        });

        /// <summary>The family ("fx" for .NET Framework, "core", "std") and the version times 100 (net48: 480, net10.0: 1000).</summary>
        private static (string Family, int Version) Parse(string tfm)
        {
            string t = Regex.Replace((tfm ?? "").ToLowerInvariant().TrimStart('.'), "-.*$", "");
            if (t.StartsWith("netframework")) t = "net" + t.Substring(12).Replace(".", "");
            var m = Regex.Match(t, @"^(netstandard|netcoreapp|net)(\d+)(?:\.(\d+))?");
            if (!m.Success) return ("", 0);
            int number = int.Parse(m.Groups[2].Value) * 100 + (m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0);
            return m.Groups[1].Value == "netstandard" ? ("std", number) : m.Groups[1].Value == "netcoreapp" || m.Groups[3].Success ? ("core", number)
                : ("fx", int.Parse(m.Groups[2].Value.PadRight(3, '0')));
        }

        /// <summary>How well assets for <paramref name="candidate"/> suit <paramref name="target"/>: higher is nearer, negative unusable.</summary>
        private static int Score(string target, string candidate)
        {
            var (tf, tv) = Parse(target);
            var (cf, cv) = Parse(candidate);
            return cf == tf && cf != "" && cv <= tv ? 10000 + cv : cf == "std" && (tf == "core" && cv <= 210 || tf == "fx" && tv >= 461 && cv <= 200) ? 5000 + cv : -1;
        }

        /// <summary>Mono's (or the running framework's) reference assemblies for net4x; else the .NET reference pack nearest below the target.</summary>
        public static IEnumerable<string> Framework(string tfm)
        {
            var (family, version) = Parse(tfm);
            if (family == "fx")
            {
                string digits = version.ToString();
                string api = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(object).Assembly.Location)), $"{digits[0]}.{digits[1]}{(digits[2] == '0' ? "" : "." + digits[2])}-api");
                string dir = Directory.Exists(api) ? api : RuntimeEnvironment.GetRuntimeDirectory();
                return new[] { "mscorlib", "System", "System.Core", "System.Data", "System.Numerics", "System.Xml", "System.Xml.Linq", "Microsoft.CSharp" }.Select(n => Path.Combine(dir, n + ".dll"))
                    .Concat(Directory.Exists(Path.Combine(dir, "Facades")) ? Directory.GetFiles(Path.Combine(dir, "Facades"), "*.dll") : new string[0]);
            }
            string packs = Path.Combine(DotnetRoot.Value ?? "", "packs", "Microsoft.NETCore.App.Ref");
            var refs = Directory.Exists(packs) ? Directory.GetDirectories(packs).Select(v => Path.Combine(v, "ref")).Where(Directory.Exists).SelectMany(Directory.GetDirectories).ToList() : new List<string>();
            string best = refs.OrderBy(r => Parse(Path.GetFileName(r)).Version).LastOrDefault(r => family != "core" || Parse(Path.GetFileName(r)).Version <= version) ?? refs.FirstOrDefault();
            return best == null ? Enumerable.Empty<string>() : Directory.GetFiles(best, "*.dll");
        }

        /// <summary>The compile assemblies of the packages and their dependencies, as far as the NuGet cache holds them.</summary>
        public static IEnumerable<string> Packages(IEnumerable<(string Id, string Version)> packages, string tfm)
        {
            string cache = Environment.GetEnvironmentVariable("NUGET_PACKAGES") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<(string Id, string Version)>(packages);
            while (queue.Count > 0)
            {
                var (id, range) = queue.Dequeue();
                string idDir = Path.Combine(cache, id.ToLowerInvariant());
                if (!seen.Add(id) || !Directory.Exists(idDir)) continue;
                // The lowest version the range allows, else the newest in the cache.
                string dir = Path.Combine(idDir, range.Trim('[', '(', ' ').Split(',', ']', ')')[0].Trim().ToLowerInvariant());
                if (!Directory.Exists(dir)) dir = Directory.GetDirectories(idDir).OrderBy(d => Version.TryParse(Regex.Match(Path.GetFileName(d), @"^\d+(\.\d+)*").Value, out var v) ? v : new Version()).LastOrDefault();
                if (dir == null) continue;
                string assets = Best(Path.Combine(dir, "ref"), tfm) ?? Best(Path.Combine(dir, "lib"), tfm);
                if (assets != null) foreach (string dll in Directory.GetFiles(assets, "*.dll")) yield return dll;
                XElement dependencies = Directory.GetFiles(dir, "*.nuspec").Select(n => XDocument.Load(n).Descendants().FirstOrDefault(e => e.Name.LocalName == "dependencies")).FirstOrDefault();
                var group = dependencies?.Elements().Where(e => e.Name.LocalName == "group").OrderBy(g => Score(tfm, (string)g.Attribute("targetFramework") ?? tfm)).LastOrDefault() ?? dependencies;
                if (group == null || group != dependencies && Score(tfm, (string)group.Attribute("targetFramework") ?? tfm) < 0) continue;
                foreach (XElement dependency in group.Elements().Where(e => e.Name.LocalName == "dependency")) queue.Enqueue(((string)dependency.Attribute("id"), (string)dependency.Attribute("version") ?? ""));
            }
        }

        private static string Best(string dir, string tfm) =>
            !Directory.Exists(dir) ? null : Directory.GetDirectories(dir).Where(d => Score(tfm, Path.GetFileName(d)) >= 0 && Directory.GetFiles(d, "*.dll").Length > 0)
                .OrderBy(d => Score(tfm, Path.GetFileName(d))).LastOrDefault();
    }
}
