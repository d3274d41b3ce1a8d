using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalviVo.Core.Ide;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using Task = System.Threading.Tasks.Task;

namespace GalviVo.Ide;

public sealed partial class VsToolCatalog : IToolCatalog
{
    // --- project staleness ---

    /// <summary>
    /// Files in the write journal whose edits may not have reached a compiled
    /// project:
    /// <list type="bullet">
    /// <item>a loaded project file that was written;</item>
    /// <item>an import file, reported against the loaded projects under its
    /// directory;</item>
    /// <item>a compiled source under a loaded project's directory or the solution's
    /// directory that no loaded project lists.</item>
    /// </list>
    /// The probe is total: any failure other than cancellation yields "nothing
    /// stale known" and the build runs unannotated.
    /// </summary>
    /// <returns>Notes for the stale projects, orphaned sources and imports.</returns>
    /// <exception cref="OperationCanceledException">when the host cancels the build.</exception>
    private async Task<IReadOnlyList<ProjectStalenessNote>> ReportStaleProjectsAsync(Solution solution, ISet<string> compiledFiles, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> writes = _writes?.Snapshot();
        if (writes == null || writes.Count == 0) return Array.Empty<ProjectStalenessNote>();
        try
        {
            // The loaded solution's project files and project directories.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            // A solution with no file yields no directory, so only sources under a project
            // directory can count.
            string slnDir = DirectoryOf(solution?.FullName);
            var loaded = new List<(string File, string Dir)>();
            foreach (Project project in EnumerateProjects(solution, null))
            {
                string file = TryGetProjectFullName(project, null);
                string dir = DirectoryOf(file);
                // Projects without a file on disk, such as solution folders, are skipped.
                if (!string.IsNullOrEmpty(file) && !string.IsNullOrEmpty(dir))
                    loaded.Add((AgentPath.Canonical(file, null), dir));
            }
            var candidateProjects = new List<string>();
            var candidateImports = new List<string>();
            var candidateSources = new List<(string File, string Owner)>();
            foreach (string writePath in writes)
            {
                string path = AgentPath.Canonical(writePath, null);
                // Relative paths cannot be matched against project directories and are skipped.
                if (!AgentPath.IsRooted(path)) continue;
                if (ProjectStaleness.IsProjectFile(path))
                {
                    // A written project file counts only while it is loaded.
                    if (loaded.Any(p => string.Equals(p.File, path, StringComparison.OrdinalIgnoreCase)))
                        candidateProjects.Add(path);
                    continue;
                }
                if (ProjectStaleness.IsImportFile(path))
                {
                    candidateImports.Add(path);
                    continue;
                }
                if (!ProjectStaleness.IsCompiledSource(path)) continue;
                // The owning loaded project by directory, the innermost one first;
                // without one, only a source under the solution's directory counts.
                string owner = loaded.Where(p => WorkspacePath.IsUnderRoot(path, p.Dir))
                    .OrderByDescending(p => p.Dir.Length).Select(p => p.File).FirstOrDefault();
                // Sources outside every loaded project and outside the solution's directory are
                // not reported.
                if (owner == null && !WorkspacePath.IsUnderRoot(path, slnDir)) continue;
                // A written file that no longer exists is a rename's old name or a
                // delete — there is nothing to rebuild.
                if (!File.Exists(path)) continue;
                // Only an explicit "not in any loaded project" counts; an unknown (null) answer is
                // treated as not stale.
                if (ProjectMembershipProbe.IsInLoadedProject(ServiceProvider.GlobalProvider, path) == false)
                    candidateSources.Add((path, owner));
            }
            // Nothing to classify, so the background hop and project-style lookups are skipped.
            if (candidateProjects.Count == 0 && candidateImports.Count == 0 && candidateSources.Count == 0)
                return Array.Empty<ProjectStalenessNote>();

            // Classifying candidates reads files and needs no UI thread, so it runs in the
            // background; the cache of project styles is shared across the candidates.
            await TaskScheduler.Default;
            cancellationToken.ThrowIfCancellationRequested();
            var styles = new Dictionary<string, ProjectStyle?>(StringComparer.OrdinalIgnoreCase);
            List<StaleProjectFile> staleProjects = candidateProjects
                .Where(p => IsStaleProjectFile(p, compiledFiles, styles))
                .Select(p => new StaleProjectFile(p)).ToList();
            // Importers that are themselves reported stale are left out of import notes, so no
            // project is named twice.
            var staleProjectSet = new HashSet<string>(staleProjects.Select(p => p.Path), StringComparer.OrdinalIgnoreCase);
            List<OrphanedSourceFile> orphans = candidateSources
                .Select(c => ToOrphanedSourceFile(c.File, c.Owner, compiledFiles, styles)).ToList();
            var imports = new List<StaleImportFile>();
            foreach (string import in candidateImports)
            {
                string importDir = DirectoryOf(import);
                if (string.IsNullOrEmpty(importDir)) continue;
                // Every loaded project under the import's directory counts as an importer; an
                // import with no such project yields no note.
                List<string> importers = loaded.Where(p => WorkspacePath.IsUnderRoot(p.File, importDir))
                    .Where(p => !staleProjectSet.Contains(p.File))
                    .Select(p => p.File).ToList();
                if (importers.Count > 0) imports.Add(new StaleImportFile(import, importers));
            }
            return ProjectStaleness.Describe(orphans, staleProjects, imports);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the build stops instead of being treated as a failed
            // probe.
            throw;
        }
        catch (Exception ex)
        {
            // A total function: any failure of this probe must not
            // become a build error. No notes; the build runs unannotated.
            ToolErrorLog.Write("build_solution",
                new InvalidOperationException("project staleness assessment failed; reported nothing", ex));
            return Array.Empty<ProjectStalenessNote>();
        }
    }

    /// <summary>
    /// Starts a non-blocking clean and waits on the build manager's events until the clean
    /// completes and the manager is idle, or the deadline passes. Throws TimeoutException on either
    /// timeout and OperationCanceledException on host cancellation; the outcome comes back on a
    /// background thread.
    /// </summary>
    private async Task<SolutionUpdateOutcome> StartBuildCleanAndWaitAsync(
        SolutionBuild build, DateTime deadline, CancellationToken cancellationToken)
    {
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
        // Subscribe before starting the clean: the wait is event-based (no STA spin), so the
        // subscription must be in place before Clean can fire its events.
        SolutionUpdateWaiter waiter = SolutionUpdateWaiter.TryAdvise();
        if (waiter == null)
        {
            // The build manager service was unavailable, so the clean runs
            // synchronously right here on the UI thread.
            ToolErrorLog.Write("build_solution",
                new InvalidOperationException("SVsSolutionBuildManager unavailable; the clean ran synchronously on the UI thread"));
            build.Clean(true);
            await TaskScheduler.Default;
            // The synchronous clean gives no outcome event; success is read from LastBuildInfo,
            // which counts failed projects, so zero means none failed.
            return new SolutionUpdateOutcome(build.LastBuildInfo == 0, false);
        }

        try
        {
            DateTime cleanStart = DateTime.UtcNow;
            build.Clean(false);
            TimeSpan cleanBudget = deadline - DateTime.UtcNow;
            // A deadline that has already passed gives a zero delay, so the outcome depends on
            // whether the completion event has already fired.
            if (cleanBudget < TimeSpan.Zero) cleanBudget = TimeSpan.Zero;
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // Event-driven wait: either the clean's completion
                // event or the remaining budget, whichever comes first.
                Task firstArrival = await Task.WhenAny(waiter.Completed, Task.Delay(cleanBudget, linked.Token)).ConfigureAwait(false);
                // Cancels the pending delay once the completion event wins, so its timer does not
                // run on for the rest of the budget.
                linked.Cancel();
                if (firstArrival != waiter.Completed)
                {
                    // A cancelled host token also ends the delay early; that has to surface as
                    // cancellation, not as a timeout.
                    cancellationToken.ThrowIfCancellationRequested();
                    string why = waiter.Started
                        ? $"clean timed out after {(DateTime.UtcNow - cleanStart).TotalSeconds:0}s"
                        : $"clean never started within {(DateTime.UtcNow - cleanStart).TotalSeconds:0}s (the build manager reported no UpdateSolution_Begin)";
                    throw new TimeoutException(why);
                }
                // The completion task has already finished here, so this await only unwraps its
                // outcome.
                SolutionUpdateOutcome outcome = await waiter.Completed.ConfigureAwait(false);

                // The completion event can precede the build manager leaving its
                // busy state; wait for that too, within the deadline.
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
                    // The busy state is polled every 100 ms on the UI thread; after the deadline
                    // this throws rather than returning a clean that may still be running.
                    if (build.BuildState != vsBuildState.vsBuildStateInProgress) break;
                    if (DateTime.UtcNow > deadline)
                        throw new TimeoutException("clean reported done but the build manager stayed busy until the deadline");
                    await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                }
                await TaskScheduler.Default;
                return outcome;
            }
        }
        finally
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(CancellationToken.None);
            // Unadvising happens on the UI thread even when the wait was cancelled, so the
            // subscription never outlives this call.
            waiter.Dispose();
        }
    }
}
