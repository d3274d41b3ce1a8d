using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using EnvDTE;
using GalviVo.Core.Ide;
using Microsoft.VisualStudio.Shell;

namespace GalviVo.Ide
{
    public sealed partial class VsToolCatalog : IToolCatalog
    {
        /// <summary>How often the Error List is sampled while it settles after a build.</summary>
        private const int ErrorListPollIntervalMs = 250;

        /// <summary>How long an empty Error List must have been seen before it counts as settled.</summary>
        private const int ErrorListEmptyFloorMs = 1000;

        /// <summary>The longest a build (with its clean) may take.</summary>
        private static readonly TimeSpan BuildTimeout = TimeSpan.FromMinutes(10);

        /// <summary>How long the build-finished event may trail the build state reading done.</summary>
        private static readonly TimeSpan WitnessGrace = TimeSpan.FromSeconds(2);

        /// <summary>Cap on diagnostics listed in a build payload.</summary>
        private const int MaxBuildDiagnostics = 50;

        // build_solution: { "clean": bool, "project": name } — both optional.
        private async Task<ToolResult> BuildSolutionAsync(string argumentsJson, CancellationToken cancellationToken)
        {
            bool clean;
            string projectArg;
            try
            {
                clean = TryReadArgument(argumentsJson, "clean", out var c) && c.ValueKind == JsonValueKind.True;
                projectArg = ReadOptionalString(argumentsJson, "project");
            }
            catch (JsonException)
            {
                return new ToolResult(true, Json.Object(("error", "arguments were not valid JSON")));
            }

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            var solution = _dte.Solution;
            if (solution == null || string.IsNullOrEmpty(solution.FullName))
                return new ToolResult(true, Json.Object(("error", "no solution is open")));

            Project project = null;
            if (projectArg != null)
            {
                var projects = EnumerateProjects(solution, null).ToList();
                project = projects.FirstOrDefault(p => string.Equals(p.Name, projectArg, StringComparison.OrdinalIgnoreCase) || MatchesErrorListProject(p.UniqueName, projectArg));
                if (project == null)
                    return new ToolResult(true, Json.Object(("error", $"no project named '{projectArg}' in the solution; its projects are: {string.Join(", ", projects.Select(p => p.Name))}")));
            }

            // The clean and the build share one time budget.
            var deadline = DateTime.UtcNow + BuildTimeout;
            if (clean)
            {
                var cleaned = await StartBuildCleanAndWaitAsync(solution.SolutionBuild, deadline, cancellationToken).ConfigureAwait(false);
                if (!cleaned.Succeeded)
                    return new ToolResult(true, Json.Object(("error", cleaned.Cancelled ? "the clean was cancelled, so nothing was built" : "the clean failed, so nothing was built")));
            }

            var outcome = await BuildAndCollectAsync(solution, project, deadline, cancellationToken).ConfigureAwait(false);
            if (!outcome.Started)
                return new ToolResult(true, Json.Object(("error", "a build is already in progress; wait for it to finish, then call build_solution again")));
            var notes = await ReportStaleProjectsAsync(solution, null, cancellationToken).ConfigureAwait(false);
            return BuildResult(outcome, clean, notes.Select(n => n.Message).ToList(), null);
        }

        /// <summary>run_tests' build, the same path as build_solution's: null when it succeeded, else the failure to return.</summary>
        private async Task<ToolResult> BuildBeforeTestRunAsync(Solution solution, CancellationToken cancellationToken)
        {
            var outcome = await BuildAndCollectAsync(solution, null, DateTime.UtcNow + BuildTimeout, cancellationToken).ConfigureAwait(false);
            if (!outcome.Started)
                return new ToolResult(true, Json.Object(("error", "a build is already in progress, so no tests ran; wait for it to finish, then run the tests again")));
            return outcome.Succeeded ? null : BuildResult(outcome, false, null, " No tests ran.");
        }

        /// <summary>
        /// Builds the solution, or one project, and reads the Error List once it has settled. Started
        /// is false when a build was already running.
        /// </summary>
        private async Task<(bool Started, bool Succeeded, bool? Cancelled, string ProjectName, List<ToolDiagnostic> Diagnostics)> BuildAndCollectAsync(
            Solution solution, Project project, DateTime deadline, CancellationToken cancellationToken)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            var build = solution.SolutionBuild;
            string projectName = project?.Name;
            Action start;
            if (project == null)
            {
                start = () => build.Build(false);
            }
            else
            {
                string configuration = build.ActiveConfiguration.Name;
                string uniqueName = project.UniqueName;
                start = () => build.BuildProject(configuration, uniqueName, false);
            }

            var (ok, cancelled) = await RunBuildWitnessedAsync(build, start, cancellationToken, deadline).ConfigureAwait(false);
            if (!ok) return (false, false, null, projectName, null);
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            // LastBuildInfo counts the projects that failed to build.
            bool succeeded = build.LastBuildInfo == 0 && cancelled != true;
            var diagnostics = await CollectBuildDiagnosticsConvergedAsync(projectName, succeeded, cancellationToken).ConfigureAwait(false);
            return (true, succeeded, cancelled, projectName, diagnostics);
        }

        private static ToolResult BuildResult((bool Started, bool Succeeded, bool? Cancelled, string ProjectName, List<ToolDiagnostic> Diagnostics) outcome,
            bool cleaned, List<string> notes, string afterSummary)
        {
            var all = outcome.Diagnostics.OrderByDescending(d => d.Severity).ToList();
            int errors = all.Count(d => d.Severity == DiagnosticSeverity.Error);
            int warnings = all.Count(d => d.Severity == DiagnosticSeverity.Warning);
            string what = outcome.ProjectName ?? "solution";
            string counts = Plural(errors, "error") + ", " + Plural(warnings, "warning");
            var payload = new
            {
                summary = (outcome.Cancelled == true ? $"The {what} build was cancelled ({counts})."
                    : outcome.Succeeded ? $"The {what} built ({counts})." : $"The {what} build failed ({counts}).") + afterSummary,
                succeeded = outcome.Succeeded,
                cancelled = outcome.Cancelled == true ? true : (bool?)null,
                project = outcome.ProjectName,
                cleaned = cleaned ? true : (bool?)null,
                errors,
                warnings,
                truncated = all.Count > MaxBuildDiagnostics ? true : (bool?)null,
                diagnostics = all.Take(MaxBuildDiagnostics).Select(DiagnosticJson),
                notes = notes?.Count > 0 ? notes : null,
            };
            return new ToolResult(!outcome.Succeeded, JsonSerializer.Serialize(payload, JsonOptions));
        }

        /// <summary>What one Error List sample holds, to tell whether two samples agree.</summary>
        private static string Signature(List<ToolDiagnostic> sample)
        {
            return string.Join("\n", sample.Select(d => $"{d.Severity}|{d.Code}|{d.File}|{d.Line}|{d.Column}|{d.Message}").OrderBy(s => s, StringComparer.Ordinal));
        }

        // --- projects as the DTE gives them ---

        /// <summary>The project's file, or null when it has none or it cannot be read (then described in <paramref name="skipped"/>).</summary>
        private static string TryGetProjectFullName(Project project, List<string> skipped)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryGetProjectFullName));
            try
            {
                return Blank(project.FullName);
            }
            catch (Exception ex)
            {
                skipped?.Add(DescribeSkippedProject(project, ex));
                return null;
            }
        }

        /// <summary>"project 'Lib' could not be read (COMException: …)", naming it when even its name cannot be read.</summary>
        private static string DescribeSkippedProject(Project project, Exception ex)
        {
            string name;
            try { name = "project '" + project.Name + "'"; }
            catch (Exception) { name = "a project"; }
            return name + " could not be read (" + ex.GetType().Name + ": " + ex.Message + ")";
        }

        // --- staleness ---

        private static string DirectoryOf(string path) => string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path);

        private static ProjectStyle? StyleOf(string projectFile, Dictionary<string, ProjectStyle?> styles)
        {
            if (!styles.TryGetValue(projectFile, out var style))
                styles[projectFile] = style = ProjectStaleness.ReadStyle(projectFile);
            return style;
        }

        /// <summary>
        /// Whether an edited, loaded project file is stale: unless the build is known to have compiled
        /// every source it lists (which only a project that lists its sources can show), it is.
        /// </summary>
        private static bool IsStaleProjectFile(string projectFile, ISet<string> compiledFiles, Dictionary<string, ProjectStyle?> styles)
        {
            if (compiledFiles == null || StyleOf(projectFile, styles) != ProjectStyle.Legacy) return true;
            string dir = DirectoryOf(projectFile);
            return XDocument.Load(projectFile).Descendants().Where(e => e.Name.LocalName == "Compile")
                .Select(e => (string)e.Attribute("Include")).Where(i => !string.IsNullOrEmpty(i))
                .Any(i => !compiledFiles.Contains(AgentPath.Canonical(i, dir)));
        }

        private static OrphanedSourceFile ToOrphanedSourceFile(string file, string owner, ISet<string> compiledFiles, Dictionary<string, ProjectStyle?> styles)
        {
            return new OrphanedSourceFile(file, owner, owner == null ? null : StyleOf(owner, styles), compiledFiles == null ? null : compiledFiles.Contains(file));
        }
    }
}
