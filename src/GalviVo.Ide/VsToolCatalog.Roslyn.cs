using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GalviVo.Core.Ide;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Text;
using DiagnosticSeverity = GalviVo.Core.Ide.DiagnosticSeverity;

namespace GalviVo.Ide
{
    public sealed partial class VsToolCatalog : IToolCatalog
    {
        /// <summary>
        /// The C# code-fix providers of Microsoft.CodeAnalysis.CSharp.Features, made as MEF would make
        /// them (their importing constructors take nothing); one that cannot be made is left out.
        /// </summary>
        public static IReadOnlyList<CodeFixProvider> FindCSharpCodeFixProviders()
        {
            var providers = new List<CodeFixProvider>();
            foreach (var type in Assembly.Load("Microsoft.CodeAnalysis.CSharp.Features").GetTypes())
            {
                if (type.IsAbstract || !typeof(CodeFixProvider).IsAssignableFrom(type)) continue;
                var export = type.GetCustomAttribute<ExportCodeFixProviderAttribute>();
                if (export == null || !export.Languages.Contains(LanguageNames.CSharp)) continue;
                try
                {
                    providers.Add((CodeFixProvider)Activator.CreateInstance(type, nonPublic: true));
                }
                catch (Exception)
                {
                }
            }
            return providers;
        }

        #region symbols — resolving a name and describing what it finds

        /// <summary>A member as a reader names it: containing types and namespaces, and the parameter types.</summary>
        private static readonly SymbolDisplayFormat SignatureFormat = new SymbolDisplayFormat(
            globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
            typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
            genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
            memberOptions: SymbolDisplayMemberOptions.IncludeContainingType | SymbolDisplayMemberOptions.IncludeParameters,
            parameterOptions: SymbolDisplayParameterOptions.IncludeType,
            miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes);

        /// <summary>A declaration as written: accessibility, modifiers, kind keyword, return type, parameters with names.</summary>
        private static readonly SymbolDisplayFormat DefinitionFormat = new SymbolDisplayFormat(
            globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
            typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
            genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
            memberOptions: SymbolDisplayMemberOptions.IncludeAccessibility | SymbolDisplayMemberOptions.IncludeModifiers | SymbolDisplayMemberOptions.IncludeType
                | SymbolDisplayMemberOptions.IncludeContainingType | SymbolDisplayMemberOptions.IncludeParameters,
            kindOptions: SymbolDisplayKindOptions.IncludeTypeKeyword | SymbolDisplayKindOptions.IncludeNamespaceKeyword,
            parameterOptions: SymbolDisplayParameterOptions.IncludeType | SymbolDisplayParameterOptions.IncludeName | SymbolDisplayParameterOptions.IncludeParamsRefOut,
            miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes);

        /// <summary>A type named where it is used: namespace-qualified, with its type arguments.</summary>
        private static readonly SymbolDisplayFormat TypeRefFormat = SignatureFormat.WithMemberOptions(SymbolDisplayMemberOptions.None);

        /// <summary>The dotted name a query is matched against, e.g. "Sample.Lib.Shape.Describe".</summary>
        private static readonly SymbolDisplayFormat QualifiedNameFormat = SignatureFormat
            .WithMemberOptions(SymbolDisplayMemberOptions.IncludeContainingType).WithGenericsOptions(SymbolDisplayGenericsOptions.None)
            .WithMiscellaneousOptions(SymbolDisplayMiscellaneousOptions.None);

        /// <summary>
        /// The symbols a query names: a simple name ("Describe") or a dotted-qualified one
        /// ("Shape.Describe", "Sample.Lib.Shape.Describe"), matched on whole name parts and with case.
        /// A parameter list or type arguments in the query are ignored. Source declarations come first;
        /// unless <paramref name="sourceOnly"/>, symbols of referenced assemblies follow.
        /// </summary>
        private static async Task<IReadOnlyList<ISymbol>> ResolveSymbolsAsync(Solution solution, string query, bool sourceOnly, CancellationToken cancellationToken)
        {
            string dotted = Regex.Replace(query.Trim(), @"\(.*$|<[^<>]*>", string.Empty).Trim();
            string name = dotted.Substring(dotted.LastIndexOf('.') + 1);
            var found = new List<ISymbol>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (name.Length == 0) return found;

            void AddMatches(IEnumerable<ISymbol> candidates)
            {
                foreach (var symbol in candidates.OrderBy(s => s.ToDisplayString(QualifiedNameFormat), StringComparer.Ordinal))
                {
                    string qualified = symbol.ToDisplayString(QualifiedNameFormat);
                    if ((qualified == dotted || qualified.EndsWith("." + dotted, StringComparison.Ordinal)) && seen.Add(SymbolKey(symbol)))
                        found.Add(symbol);
                }
            }

            AddMatches(await SymbolFinder.FindSourceDeclarationsAsync(solution, name, ignoreCase: false, cancellationToken).ConfigureAwait(false));
            if (!sourceOnly)
            {
                // Each project sees its own references; the same assembly symbol is kept once.
                foreach (var project in solution.Projects)
                    AddMatches(await SymbolFinder.FindDeclarationsAsync(project, name, ignoreCase: false, cancellationToken).ConfigureAwait(false));
            }
            return found;
        }

        /// <summary>One key per symbol across compilations: its assembly and its documentation id.</summary>
        private static string SymbolKey(ISymbol symbol)
        {
            return symbol.ContainingAssembly?.Identity.Name + "|" + (symbol.GetDocumentationCommentId() ?? symbol.ToDisplayString(SignatureFormat));
        }

        /// <summary>Where a symbol or reference is: the file and the one-based line and column it starts at.</summary>
        private static object LocationJson(FileLinePositionSpan span)
        {
            return new { file = span.Path, line = span.StartLinePosition.Line + 1, column = span.StartLinePosition.Character + 1 };
        }

        /// <summary>
        /// The source locations that reference <paramref name="symbol"/>, in file order, up to 200, each
        /// with the text of its line.
        /// </summary>
        private static async Task<List<object>> CollectReferencesAsync(Solution solution, ISymbol symbol, CancellationToken cancellationToken)
        {
            var locations = new List<ReferenceLocation>();
            foreach (var referenced in await SymbolFinder.FindReferencesAsync(symbol, solution, cancellationToken).ConfigureAwait(false))
                locations.AddRange(referenced.Locations.Where(l => !l.IsImplicit && l.Location.IsInSource));

            var references = new List<object>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var location in locations.OrderBy(l => l.Document.FilePath, StringComparer.OrdinalIgnoreCase).ThenBy(l => l.Location.SourceSpan.Start))
            {
                // A reference found through two cascaded symbols is listed once.
                if (!seen.Add(location.Document.FilePath + "|" + location.Location.SourceSpan.Start)) continue;
                var span = location.Location.GetLineSpan();
                var text = await location.Document.GetTextAsync(cancellationToken).ConfigureAwait(false);
                references.Add(new
                {
                    file = span.Path,
                    line = span.StartLinePosition.Line + 1,
                    column = span.StartLinePosition.Character + 1,
                    text = text.Lines[span.StartLinePosition.Line].ToString().Trim(),
                });
                if (references.Count >= 200) break;
            }
            return references;
        }

        /// <summary>
        /// Why a search may have missed something: the solution's C# and VB projects that the code
        /// analysis workspace has not loaded. Null when every one is loaded.
        /// </summary>
        private string WorkspaceScopeNote()
        {
            var solution = Workspace?.CurrentSolution;
            if (solution?.FilePath == null || !File.Exists(solution.FilePath)) return null;
            string dir = Path.GetDirectoryName(solution.FilePath);
            var loaded = new HashSet<string>(solution.Projects.Where(p => p.FilePath != null).Select(p => AgentPath.Canonical(p.FilePath)), StringComparer.OrdinalIgnoreCase);
            var missing = Regex.Matches(File.ReadAllText(solution.FilePath), @"^Project\(""[^""]*""\)\s*=\s*""[^""]*""\s*,\s*""([^""]+\.(?:cs|vb)proj)""", RegexOptions.Multiline)
                .Cast<Match>()
                .Select(m => AgentPath.Canonical(m.Groups[1].Value.Replace('\\', Path.DirectorySeparatorChar), dir))
                .Where(p => !loaded.Contains(p))
                .Select(Path.GetFileNameWithoutExtension)
                .ToList();
            return missing.Count == 0 ? null
                : $"{Plural(missing.Count, "project")} of the solution {(missing.Count == 1 ? "is" : "are")} not loaded for code analysis ({string.Join(", ", missing)}), so {(missing.Count == 1 ? "its" : "their")} symbols were not searched.";
        }

        /// <summary>The 'symbol' argument; null when it is absent. Throws JsonException on malformed JSON.</summary>
        private static string ReadSymbolArgument(string argumentsJson) => ReadOptionalString(argumentsJson, "symbol");

        /// <summary>The 'symbol' and 'newName' arguments. Throws JsonException on malformed JSON.</summary>
        private static (string Symbol, string NewName) ReadRenameArguments(string argumentsJson) =>
            (ReadOptionalString(argumentsJson, "symbol"), ReadOptionalString(argumentsJson, "newName"));

        /// <summary>A name C# accepts for a declaration: identifier characters and not a reserved keyword.</summary>
        private static bool IsValidIdentifier(string name)
        {
            return SyntaxFacts.IsValidIdentifier(name) && SyntaxFacts.GetKeywordKind(name) == SyntaxKind.None;
        }

        #endregion

        #region diagnostics — get_diagnostics' arguments, sources and payload

        /// <summary>
        /// get_diagnostics' arguments: 'scope' (compiler, analyzers or full; full by default), 'minSeverity'
        /// (hidden, info, warning or error; warning by default) and 'file' (a path or path fragment).
        /// A bad value gives a failure text; malformed JSON throws JsonException.
        /// </summary>
        private static (DiagnosticScope Scope, DiagnosticSeverity MinSeverity, string FileFilter, string Failure) ReadDiagnosticsArgs(string argumentsJson)
        {
            string scopeText = ReadOptionalString(argumentsJson, "scope"), severityText = ReadOptionalString(argumentsJson, "minSeverity");
            var scope = DiagnosticScope.Full;
            var minSeverity = DiagnosticSeverity.Warning;
            if (scopeText != null && !(Enum.TryParse(scopeText, true, out scope) && Enum.IsDefined(typeof(DiagnosticScope), scope)))
                return (scope, minSeverity, null, $"unknown scope '{scopeText}' — use 'compiler', 'analyzers' (compiler and analyzers) or 'full' (also the Error List; the default).");
            if (severityText != null && !(Enum.TryParse(severityText, true, out minSeverity) && Enum.IsDefined(typeof(DiagnosticSeverity), minSeverity)))
                return (scope, minSeverity, null, $"unknown minSeverity '{severityText}' — use 'error', 'warning' (the default), 'info' or 'hidden'.");
            return (scope, minSeverity, ReadOptionalString(argumentsJson, "file"), null);
        }

        /// <summary>How many diagnostics each code has, most frequent first.</summary>
        private static Dictionary<string, int> CountByCode(List<ToolDiagnostic> diagnostics)
        {
            return diagnostics.GroupBy(d => d.Code ?? "(none)", StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Count());
        }

        /// <summary>A note when the file filter matched diagnostics in more than one file.</summary>
        private static string AmbiguousFilterNote(string fileFilter, List<ToolDiagnostic> diagnostics)
        {
            if (fileFilter == null) return null;
            var files = diagnostics.Select(d => d.File).Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return files.Count < 2 ? null
                : $"'{fileFilter}' matches {files.Count} files with diagnostics ({string.Join(", ", files.Take(10))}); pass a longer fragment to narrow it to one.";
        }

        /// <summary>A note when the file filter names no file of the solution, so an empty result says nothing about the file.</summary>
        private string UnmatchedFilterNote(string fileFilter, List<ToolDiagnostic> diagnostics)
        {
            if (fileFilter == null || diagnostics.Count > 0) return null;
            var files = Workspace?.CurrentSolution.Projects.SelectMany(p => p.Documents).Select(d => d.FilePath) ?? Enumerable.Empty<string>();
            return files.Any(f => MatchesFileFilter(f, fileFilter)) ? null
                : $"no file in the solution matches '{fileFilter}'; pass the file's path, or its name with enough of its folders (e.g. 'Models/User.cs').";
        }

        private static object DiagnosticJson(ToolDiagnostic d)
        {
            return new
            {
                severity = d.Severity.ToString().ToLowerInvariant(),
                code = d.Code,
                message = d.Message,
                file = d.File,
                line = d.Line > 0 ? d.Line : (int?)null,
                column = d.Column > 0 ? d.Column : (int?)null,
                project = d.ProjectName,
                source = d.Source,
            };
        }

        /// <summary>Whether a file passes the filter: no filter, the same path, or a path ending in the filter's segments.</summary>
        private static bool MatchesFileFilter(string file, string fileFilter)
        {
            return string.IsNullOrEmpty(fileFilter) || (!string.IsNullOrEmpty(file) && PathResolver.Resolve(fileFilter, new[] { file }).IsMatch);
        }

        /// <summary>A C# or Visual Basic compiler code (CS0168, BC30451), which Roslyn's compilation already reports.</summary>
        private static bool IsCompilerCode(string code) => code != null && Regex.IsMatch(code, @"^(CS|BC)\d+$", RegexOptions.IgnoreCase);

        private static ToolDiagnostic ToToolDiagnostic(Diagnostic diagnostic, string source, string projectName)
        {
            var span = diagnostic.Location.GetLineSpan();
            bool positioned = diagnostic.Location.IsInSource;
            return new ToolDiagnostic
            {
                Severity = (DiagnosticSeverity)diagnostic.Severity,
                Source = source,
                ProjectName = projectName,
                File = positioned ? span.Path : null,
                Line = positioned ? span.StartLinePosition.Line + 1 : 0,
                Column = positioned ? span.StartLinePosition.Character + 1 : 0,
                Code = diagnostic.Id,
                Message = diagnostic.GetMessage(),
            };
        }

        /// <summary>Keeps the diagnostics at or above the severity in files passing the filter, each once.</summary>
        private static void AddKept(IEnumerable<Diagnostic> found, string source, string projectName, DiagnosticSeverity minSeverity, string fileFilter, List<ToolDiagnostic> result, DiagnosticDeduper deduper)
        {
            foreach (var diagnostic in found.Where(d => !d.IsSuppressed))
            {
                var d = ToToolDiagnostic(diagnostic, source, projectName);
                if (d.Severity < minSeverity || (fileFilter != null && !MatchesFileFilter(d.File, fileFilter))) continue;
                if (deduper.TryAdd(d.File, d.Line, d.Column, d.Code)) result.Add(d);
            }
        }

        /// <summary>The compiler's diagnostics of every project (or the one named), as the workspace holds it now.</summary>
        private static async Task AddCompilerDiagnosticsAsync(Solution solution, DiagnosticSeverity minSeverity, string fileFilter, List<ToolDiagnostic> result, DiagnosticDeduper deduper, CancellationToken cancellationToken, string projectName)
        {
            foreach (var project in solution.Projects)
            {
                if (projectName != null && !string.Equals(project.Name, projectName, StringComparison.OrdinalIgnoreCase)) continue;
                var compilation = await project.GetCompilationAsync(cancellationToken).ConfigureAwait(false);
                if (compilation != null)
                    AddKept(compilation.GetDiagnostics(cancellationToken), "compiler", project.Name, minSeverity, fileFilter, result, deduper);
            }
        }

        /// <summary>The diagnostics of the analyzers the projects reference; a project without analyzers adds nothing.</summary>
        private static async Task AddAnalyzerDiagnosticsAsync(Solution solution, DiagnosticSeverity minSeverity, string fileFilter, List<ToolDiagnostic> result, DiagnosticDeduper deduper, CancellationToken cancellationToken)
        {
            foreach (var project in solution.Projects)
            {
                var analyzers = project.AnalyzerReferences.SelectMany(r => r.GetAnalyzers(project.Language)).ToImmutableArray();
                if (analyzers.IsEmpty) continue;
                var compilation = await project.GetCompilationAsync(cancellationToken).ConfigureAwait(false);
                if (compilation == null) continue;
                var found = await compilation.WithAnalyzers(analyzers, project.AnalyzerOptions).GetAnalyzerDiagnosticsAsync(cancellationToken).ConfigureAwait(false);
                AddKept(found, "analyzer", project.Name, minSeverity, fileFilter, result, deduper);
            }
        }

        /// <summary>
        /// The Error List's entries: errors, and warnings when asked. An entry's code is read from the
        /// front of its description ("CS0103: …") when it has one there. Needs the UI thread.
        /// </summary>
        private List<ToolDiagnostic> ReadErrorListTable(bool includeWarnings)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(ReadErrorListTable));
            var result = new List<ToolDiagnostic>();
            var items = _dte.ToolWindows.ErrorList.ErrorItems;
            for (int i = 1; i <= items.Count; i++)
            {
                var item = items.Item(i);
                var severity = item.ErrorLevel == EnvDTE80.vsBuildErrorLevel.vsBuildErrorLevelHigh ? DiagnosticSeverity.Error
                    : item.ErrorLevel == EnvDTE80.vsBuildErrorLevel.vsBuildErrorLevelMedium ? DiagnosticSeverity.Warning
                    : DiagnosticSeverity.Info;
                if (severity == DiagnosticSeverity.Info || (severity == DiagnosticSeverity.Warning && !includeWarnings)) continue;
                var coded = Regex.Match(item.Description ?? string.Empty, @"^\s*([A-Za-z]+\d+)\s*:\s*(.*)$", RegexOptions.Singleline);
                result.Add(new ToolDiagnostic
                {
                    Severity = severity,
                    Source = "errorList",
                    ProjectName = Blank(item.Project),
                    File = Blank(item.FileName),
                    Line = item.Line,
                    Column = item.Column,
                    Code = coded.Success ? coded.Groups[1].Value : null,
                    Message = coded.Success ? coded.Groups[2].Value : item.Description,
                });
            }
            return result;
        }

        /// <summary>Whether an Error List entry's project (its name or unique name, e.g. "Lib\Lib.csproj") is the named project.</summary>
        private static bool MatchesErrorListProject(string errorListProject, string projectName)
        {
            if (string.IsNullOrEmpty(errorListProject)) return false;
            return string.Equals(errorListProject, projectName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(errorListProject), projectName, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region apply_code_fix — arguments, diagnostics at a place, providers and fix-all

        /// <summary>apply_code_fix's arguments; a missing line or column is 0. Throws JsonException on malformed JSON.</summary>
        private static (string File, int Line, int Column, string DiagnosticId, string FixTitle, string Scope) ReadFixArguments(string argumentsJson) =>
            (ReadOptionalString(argumentsJson, "file"), ReadOptionalInt(argumentsJson, "line") ?? 0, ReadOptionalInt(argumentsJson, "column") ?? 0,
                ReadOptionalString(argumentsJson, "diagnosticId"), ReadOptionalString(argumentsJson, "fixTitle"), ReadOptionalString(argumentsJson, "scope"));

        /// <summary>
        /// The solution's document a path or path fragment names. When it names several, none is
        /// returned and <paramref name="matches"/> lists them.
        /// </summary>
        private static Document ResolveDocument(Solution solution, string filePath, out IReadOnlyList<string> matches)
        {
            var documents = solution.Projects.SelectMany(p => p.Documents).Where(d => d.FilePath != null).ToList();
            var resolution = PathResolver.Resolve(filePath, documents.Select(d => d.FilePath));
            matches = resolution.AmbiguousMatches;
            return resolution.IsMatch ? documents.First(d => d.FilePath == resolution.Path) : null;
        }

        /// <summary>
        /// The compiler's diagnostics in <paramref name="span"/> of the document, and those of the
        /// project's analyzers unless the id asked for is a compiler code.
        /// </summary>
        private static async Task<List<Diagnostic>> GetDiagnosticsAtAsync(Document document, TextSpan span, string diagnosticId, CancellationToken cancellationToken)
        {
            var model = await document.GetSemanticModelAsync(cancellationToken).ConfigureAwait(false);
            var found = model.GetDiagnostics(span, cancellationToken).ToList();
            var analyzers = document.Project.AnalyzerReferences.SelectMany(r => r.GetAnalyzers(document.Project.Language)).ToImmutableArray();
            if (!analyzers.IsEmpty && !IsCompilerCode(diagnosticId))
            {
                var withAnalyzers = model.Compilation.WithAnalyzers(analyzers, document.Project.AnalyzerOptions);
                found.AddRange(await withAnalyzers.GetAnalyzerSemanticDiagnosticsAsync(model, span, cancellationToken).ConfigureAwait(false));
                found.AddRange(await withAnalyzers.GetAnalyzerSyntaxDiagnosticsAsync(model.SyntaxTree, cancellationToken).ConfigureAwait(false));
            }
            return found.Where(d => d.Location.IsInSource && d.Location.SourceSpan.IntersectsWith(span) && !d.IsSuppressed).ToList();
        }

        /// <summary>The code-fix providers that fix diagnostics with this id.</summary>
        private IEnumerable<CodeFixProvider> ProvidersFor(string diagnosticId)
        {
            return CodeFixProviders.Where(p => p.FixableDiagnosticIds.Contains(diagnosticId, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>The provider's fix-all, or null when it has none or asking for it fails.</summary>
        private static FixAllProvider TryGetFixAllProvider(CodeFixProvider provider)
        {
            try
            {
                return provider.GetFixAllProvider();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>One-based line of a diagnostic's start.</summary>
        private static int LineOf(Diagnostic diagnostic) => diagnostic.Location.GetLineSpan().StartLinePosition.Line + 1;

        /// <summary>One-based column of a diagnostic's start.</summary>
        private static int ColumnOf(Diagnostic diagnostic) => diagnostic.Location.GetLineSpan().StartLinePosition.Character + 1;

        private static List<string> DistinctTitles(List<(CodeAction action, Diagnostic diag, CodeFixProvider provider)> fixes)
        {
            return fixes.Select(f => f.action.Title).Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>Gives a document fix-all the document's diagnostics with one id, found as apply_code_fix finds them.</summary>
        private sealed class DocumentDiagnosticProvider : FixAllContext.DiagnosticProvider
        {
            private readonly string _diagnosticId;

            public DocumentDiagnosticProvider(string diagnosticId)
            {
                _diagnosticId = diagnosticId;
            }

            public override async Task<IEnumerable<Diagnostic>> GetDocumentDiagnosticsAsync(Document document, CancellationToken cancellationToken)
            {
                var text = await document.GetTextAsync(cancellationToken).ConfigureAwait(false);
                var found = await GetDiagnosticsAtAsync(document, new TextSpan(0, text.Length), _diagnosticId, cancellationToken).ConfigureAwait(false);
                return found.Where(d => string.Equals(d.Id, _diagnosticId, StringComparison.OrdinalIgnoreCase));
            }

            // Diagnostics without a place in a document have nothing a document fix-all can edit.
            public override Task<IEnumerable<Diagnostic>> GetProjectDiagnosticsAsync(Project project, CancellationToken cancellationToken)
            {
                return Task.FromResult(Enumerable.Empty<Diagnostic>());
            }

            public override async Task<IEnumerable<Diagnostic>> GetAllDiagnosticsAsync(Project project, CancellationToken cancellationToken)
            {
                var all = new List<Diagnostic>();
                foreach (var document in project.Documents)
                    all.AddRange(await GetDocumentDiagnosticsAsync(document, cancellationToken).ConfigureAwait(false));
                return all;
            }
        }

        #endregion
    }

    /// <summary>The code actions a provider's offer stands for.</summary>
    internal static class CodeFixActions
    {
        /// <summary>How deep nested groups are followed.</summary>
        private const int MaxDepth = 3;

        // Roslyn 4.8 keeps an action group's members internal.
        private static readonly PropertyInfo NestedActions = typeof(CodeAction).GetProperty("NestedCodeActions", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>The action itself, or for a group (e.g. "Fix all in …" choices) the actions inside it, flattened.</summary>
        public static IEnumerable<CodeAction> Applicable(CodeAction action, int depth)
        {
            var nested = NestedActions?.GetValue(action) is ImmutableArray<CodeAction> inner && !inner.IsDefaultOrEmpty ? inner : ImmutableArray<CodeAction>.Empty;
            if (nested.IsEmpty) return new[] { action };
            return depth >= MaxDepth ? Enumerable.Empty<CodeAction>() : nested.SelectMany(a => Applicable(a, depth + 1));
        }
    }
}
