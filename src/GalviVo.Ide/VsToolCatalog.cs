/*
 * Implements part of an agent tool catalog for Visual Studio with four tools: reading diagnostics,
 * running tests, opening a file and setting breakpoints. Each tool takes a JSON argument string
 * and returns a ToolResult holding an error flag and a JSON text. DTE objects are read only after
 * switching to the main thread through JoinableTaskFactory, while slower file work such as
 * classifying test projects runs on the thread pool. Build helpers start a solution build on the
 * UI thread and poll its state until it is done, then wait briefly for a witness that reports
 * whether the build was cancelled. A separate sampler re-reads the error list until it settles
 * after a build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using GalviVo.Core.Ide;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Breakpoints = GalviVo.Core.Ide.Breakpoints;

namespace GalviVo.Ide
{
    public sealed partial class VsToolCatalog : IToolCatalog
    {
        /// <summary>Collect the error list's settled view of a build that just ended: sample until two consecutive samples agree and the presence of errors matches the build's outcome, or until the deadline passes.</summary>
        private async System.Threading.Tasks.Task<List<ToolDiagnostic>> CollectBuildDiagnosticsConvergedAsync(string projectName, bool succeeded, System.Threading.CancellationToken cancellationToken)
        {
            // The 4000 ms budget is measured from entry, so the time spent on the baseline read
            // below counts against it.
            var start = DateTime.UtcNow;
            var deadline = start + TimeSpan.FromMilliseconds(4000);
            var sample = new List<ToolDiagnostic>();
            // The baseline sample gives the first loop pass a signature to compare against.
            await ReadBuildTableAsync(projectName, DiagnosticSeverity.Warning, sample, cancellationToken).ConfigureAwait(false);
            var prevSig = Signature(sample);
            // The samples == 0 test forces at least one re-read even if the baseline read alone
            // used up the whole budget.
            for (var samples = 0; samples == 0 || DateTime.UtcNow < deadline; samples++)
            {
                await System.Threading.Tasks.Task.Delay(ErrorListPollIntervalMs, cancellationToken).ConfigureAwait(false);
                sample = new List<ToolDiagnostic>();
                await ReadBuildTableAsync(projectName, DiagnosticSeverity.Warning, sample, cancellationToken).ConfigureAwait(false);
                var sig = Signature(sample);
                // The error list must agree with the build result: a failed build needs at least
                // one Error row, and a successful build needs none. For example, if succeeded is
                // false and the sample holds only warnings, this is false and sampling goes on.
                var errorsMatchOutcome = sample.Any(d => d.Severity == DiagnosticSeverity.Error) == !succeeded;
                var elapsed = (int)(DateTime.UtcNow - start).TotalMilliseconds;
                // An empty list seen before ErrorListEmptyFloorMs has passed does not count as
                // settled, because an empty sample at that point is not taken as final.
                var emptyFloorNotMetYet = sample.Count == 0 && elapsed < ErrorListEmptyFloorMs;
                // All three conditions must hold together: the outcome matches, two consecutive
                // signatures are equal, and the empty floor is met.
                if (errorsMatchOutcome && sig == prevSig && !emptyFloorNotMetYet) break;
                prevSig = sig;
            }
            // When the deadline ends the loop first, the latest sample is returned even though it
            // never settled.
            return sample;
        }

        /// <summary>Start a build action on the UI thread, wait for it to finish, then come back to the UI thread to say how it went.</summary>
        ///   <param name="build">The solution-build service, obtained on the UI thread by the caller.</param>
        ///   <param name="start">The action that starts the build.</param>
        ///   <param name="cancellationToken">Stops the wait early.</param>
        ///   <param name="deadline">An absolute deadline, rather than restarting <see cref="BuildTimeout"/>.</param>
        private static async System.Threading.Tasks.Task<(bool Ok, bool? Cancelled)> RunBuildWitnessedAsync(SolutionBuild build, Action start, CancellationToken cancellationToken, DateTime? deadline = null)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            // A build already in progress is not started over.
            if (build.BuildState == vsBuildState.vsBuildStateInProgress) return (Ok: false, null);
            // The witness is advised before the build starts, so a build-finished event fired early is not missed.
            var witness = SolutionUpdateWaiter.TryAdvise();
            try
            {
                // start() runs on the main thread, which the switch above guarantees.
                start();
                // This throws TimeoutException or OperationCanceledException. Those propagate
                // after the finally block has disposed the witness.
                await WaitForBuildStateDoneAsync(build, cancellationToken, deadline).ConfigureAwait(false);
                // Without a witness the build still counts as done, but whether it was cancelled
                // stays unknown.
                if (witness == null) return (Ok: true, Cancelled: null);
                // The grace delay is linked to the caller's token, so a cancellation by the caller
                // also ends the grace wait.
                using (var graceCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // WhenAny lets the witness have up to WitnessGrace to report after BuildState
                    // reads done.
                    var winner = await System.Threading.Tasks.Task.WhenAny(witness.Completed, System.Threading.Tasks.Task.Delay(WitnessGrace, graceCts.Token)).ConfigureAwait(false);
                    graceCts.Cancel(); // release the grace's timer if the witness won
                    if (!ReferenceEquals(winner, witness.Completed))
                    {
                        // The delay also ends early when the caller cancels.
                        cancellationToken.ThrowIfCancellationRequested();
                        return (Ok: true, Cancelled: null); // no witness event in time: succeed without a cancellation verdict
                    }
                    // The witness task has already completed here, so this await only unwraps its
                    // outcome.
                    var outcome = await witness.Completed.ConfigureAwait(false);
                    // Ok is true whether or not the build was cancelled. Ok is false only when a
                    // build was already running.
                    return (Ok: true, Cancelled: outcome.Cancelled);
                }
            }
            finally
            {
                // CancellationToken.None keeps this switch from throwing during cleanup, so the
                // witness is always disposed on the main thread.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(CancellationToken.None);
                witness?.Dispose();
            }
        }

        /// <summary>Wait until the solution-build service has finished running.</summary>
        ///   <param name="build">The solution-build service, obtained on the UI thread by the caller.</param>
        ///   <param name="cancellationToken">Stops the wait early.</param>
        ///   <param name="deadline">An absolute deadline, overriding the default "now plus <see cref="BuildTimeout"/>".</param>
        private static async System.Threading.Tasks.Task WaitForBuildStateDoneAsync(SolutionBuild build, CancellationToken cancellationToken, DateTime? deadline = null)
        {
            // The deadline is fixed once before the loop, so the whole wait shares one budget.
            var due = deadline ?? DateTime.UtcNow + BuildTimeout;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The 400 ms delay below resumes off the UI thread, so each pass switches back
                // before reading BuildState.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
                if (build.BuildState == vsBuildState.vsBuildStateDone) return;
                // The done check comes before the timeout check, so a build that ends just as the
                // deadline passes still returns normally.
                if (DateTime.UtcNow > due) throw new TimeoutException("build timed out");
                await System.Threading.Tasks.Task.Delay(400, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Parses scope, minimum severity and file filter, collects the matching diagnostics, and
        /// returns counts over the whole set plus at most 50 rows.
        /// </summary>
        private async System.Threading.Tasks.Task<ToolResult> GetDiagnosticsAsync(string argumentsJson, CancellationToken cancellationToken)
        {
            DiagnosticScope scope;
            DiagnosticSeverity minSeverity;
            string fileFilter;
            string argFailure;
            try
            {
                (scope, minSeverity, fileFilter, argFailure) = ReadDiagnosticsArgs(argumentsJson);
            }
            catch (JsonException)
            {
                return new ToolResult(true, Json.Object(("error", "arguments were not valid JSON")));
            }
            // Problems in well-formed JSON come back as argFailure rather than as an exception.
            if (argFailure != null)
                return new ToolResult(true, Json.Object(("error", argFailure)));

            var all = await CollectDiagnosticsAsync(minSeverity, fileFilter, cancellationToken, null, scope).ConfigureAwait(false);
            // Only the first 50 items are serialised; the counts describe everything collected,
            // so truncation is visible rather than silent.
            const int Limit = 50;
            var items = all.Take(Limit).ToList();

            // The filteredAway and filteredHidden counts are null unless the minimum severity is
            // at or below Info, or equal to Hidden, so that fields for severities left out of the
            // request are omitted.
            var payload = new
            {
                scope = scope.ToString().ToLowerInvariant(),
                minSeverity = minSeverity.ToString().ToLowerInvariant(),
                file = fileFilter,
                total = all.Count,
                returned = items.Count,
                truncated = all.Count > items.Count,
                errors = all.Count(d => d.Severity == DiagnosticSeverity.Error),
                warnings = all.Count(d => d.Severity == DiagnosticSeverity.Warning),
                filteredAway = minSeverity <= DiagnosticSeverity.Info ? all.Count(d => d.Severity == DiagnosticSeverity.Info) : (int?)null,
                filteredHidden = minSeverity == DiagnosticSeverity.Hidden ? all.Count(d => d.Severity == DiagnosticSeverity.Hidden) : (int?)null,
                // Per-code totals over everything collected, not only the rows returned.
                byCode = CountByCode(all),
                note = AmbiguousFilterNote(fileFilter, all) ?? UnmatchedFilterNote(fileFilter, all),
                items = items.Select(DiagnosticJson),
            };
            // An empty result is still a success: total is 0 and items is empty.
            return new ToolResult(isError: false, JsonSerializer.Serialize(payload, JsonOptions));
        }

        /// <summary>
        /// The order is: validate, find the test projects, refuse filters that cannot apply, build,
        /// note stale projects, then run the tests.
        /// </summary>
        private async System.Threading.Tasks.Task<ToolResult> RunTestsAsync(string argumentsJson, CancellationToken cancellationToken)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            var solution = _dte.Solution;
            // A solution without a FullName is treated the same as no solution.
            if (solution == null || string.IsNullOrEmpty(solution.FullName))
                return new ToolResult(true, Json.Object(("error", "no solution is open")));

            var (filterSpec, argFailure) = ReadFilterSpec(argumentsJson);
            if (argFailure != null)
                return new ToolResult(true, Json.Object(("error", argFailure)));

            // Classification reads each project's file, so keep it off the UI thread. Only each project's
            // FullName is taken here; the slower work happens below, off this thread.
            var projectPaths = new List<string>();
            var unreadableProjects = new List<string>();
            // Projects that cannot be enumerated or read add a message to unreadableProjects
            // instead of failing the tool.
            foreach (Project project in EnumerateProjects(solution, unreadableProjects))
            {
                var path = TryGetProjectFullName(project, unreadableProjects);
                if (!string.IsNullOrEmpty(path)) projectPaths.Add(path);
            }

            // "Debug" is used when no active configuration can be read.
            var configuration = solution.SolutionBuild?.ActiveConfiguration?.Name ?? "Debug";
            var workspaceRoot = Path.GetDirectoryName(solution.FullName) ?? string.Empty;
            var resultsRoot = TestResultsRoot;

            // Pruning old results and classifying the projects both touch the file system, so they
            // run on the thread pool. ConfigureAwait(false) means the code after this does not
            // resume on the UI thread.
            var (testProjects, runSettings) = await System.Threading.Tasks.Task.Run(() =>
            {
                PruneOldTestResults(resultsRoot);
                return (testProjects: TestProjects.Classify(projectPaths), runSettings: FindSolutionRunSettings(workspaceRoot));
            }, cancellationToken).ConfigureAwait(false);

            if (testProjects.Count == 0)
            {
                var message = "no test projects found in the solution "
                    + "(a project referencing Microsoft.NET.Test.Sdk, one opting into the Microsoft Testing Platform runner, or an old-style .NET Framework test project)";
                // The unreadable-project messages are added so the caller can see which projects
                // could not be checked.
                if (unreadableProjects.Count > 0) message += ". Note: " + string.Join("; ", unreadableProjects);
                return new ToolResult(true, Json.Object(("error", message)));
            }

            // A filter that cannot be applied is refused before the build rather than running too much.
            if (!filterSpec.IsEmpty)
            {
                // Any project whose dialect is None blocks a filtered run of the whole solution,
                // not just that project.
                var unfilterable = testProjects.Where(t => t.Dialect == FilterDialect.None).Select(t => Path.GetFileNameWithoutExtension(t.ProjectFile)).ToList();
                if (unfilterable.Count > 0)
                    return new ToolResult(true, Json.Object(("error",
                        "cannot apply a filter to these project(s): " + string.Join(", ", unfilterable)
                        + ". Their test framework's filter option isn't recognised, so run_tests can only run them unfiltered."
                        + " To run a subset, invoke that framework's own runner with run_command.")));
                // The first project whose dialect refuses the filter value ends the call with that
                // message.
                foreach (var test in testProjects)
                {
                    var message = TestRunCommands.RefuseFilterValue(filterSpec, test.Dialect);
                    if (message != null) return new ToolResult(true, Json.Object(("error", message)));
                }
            }

            var legacyAssemblies = await ResolveLegacyOutputAssembliesAsync(testProjects, cancellationToken).ConfigureAwait(false);
            TestRunDebugLog.Write($"run_tests: mtp={testProjects.Count(t => t.Kind == TestProjectKind.MicrosoftTestingPlatform)} classic={testProjects.Count(t => t.Kind == TestProjectKind.VsTest)} legacy={testProjects.Count(t => t.Kind == TestProjectKind.LegacyDotNetFramework)}, config={configuration}, filter={filterSpec.Describe()}, runsettings={runSettings.Path ?? "(none)"}");

            // A non-null value is a ready-made error result from the build step and is returned as
            // is.
            var buildFailure = await BuildBeforeTestRunAsync(solution, cancellationToken);
            if (buildFailure != null) return buildFailure;

            // The notes start with the unreadable-project messages, and staleness messages are
            // added after them.
            var solutionNotes = new List<string>(unreadableProjects);
            var staleness = await ReportStaleProjectsAsync(solution, null, cancellationToken).ConfigureAwait(false);
            solutionNotes.AddRange(staleness.Select(n => n.Message));

            return await RunTestProjectsAsync(testProjects, filterSpec, configuration, resultsRoot, workspaceRoot, runSettings, solutionNotes, legacyAssemblies, cancellationToken).ConfigureAwait(false);
        }

        private async System.Threading.Tasks.Task<ToolResult> OpenFileAsync(string argumentsJson, CancellationToken cancellationToken)
        {
            string file;
            // A line of 0 means opening the file without moving the caret.
            var line = 0;
            try
            {
                // Empty input is caught before parsing because JsonDocument.Parse would throw on
                // it.
                if (string.IsNullOrWhiteSpace(argumentsJson))
                    return new ToolResult(true, Json.Object(("error", "missing required 'file' argument")));
                using var doc = JsonDocument.Parse(argumentsJson);
                var root = doc.RootElement;
                // A non-object root, a missing file, or a non-string file all leave file null, and
                // the check below reports that.
                file = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("file", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
                // A line that is not an Int32, such as 3.5 or a value out of range, becomes 0, so
                // the file opens without navigation.
                line = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("line", out var l) && l.ValueKind == JsonValueKind.Number && l.TryGetInt32(out var n) ? n : 0;
            }
            catch (JsonException)
            {
                return new ToolResult(true, Json.Object(("error", "arguments were not valid JSON")));
            }

            if (string.IsNullOrWhiteSpace(file))
                return new ToolResult(true, Json.Object(("error", "missing required 'file' argument")));

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // A relative path is resolved against RelativePathRoot(). If there is no base, the
            // result stays unrooted and is refused below.
            var resolved = AgentPath.Canonical(file.Trim(), RelativePathRoot());
            if (!AgentPath.IsRooted(resolved))
                return new ToolResult(true, Json.Object(("error", $"'{file.Trim()}' is a relative path and there is no working directory or solution to measure it from; pass an absolute path.")));
            if (!File.Exists(resolved))
                return new ToolResult(true, Json.Object(("error", $"file not found: {resolved}")));

            try
            {
                _dte.ItemOperations.OpenFile(resolved)?.Activate();
                // Navigation happens only when the active document exposes a TextSelection.
                // Otherwise the file opens without moving the caret.
                if (line > 0 && _dte.ActiveDocument?.Selection is TextSelection selection)
                    selection.GotoLine(line, Select: false);
            }
            catch (Exception ex)
            {
                // Any failure from DTE becomes an error result that carries the exception message.
                return new ToolResult(true, Json.Object(("error", "could not open the file: " + ex.Message)));
            }

            var payload = new { opened = resolved, line = line > 0 ? (int?)line : null };
            return new ToolResult(isError: false, JsonSerializer.Serialize(payload, JsonOptions));
        }

        private async System.Threading.Tasks.Task<ToolResult> SetBreakpointAsync(string argumentsJson, bool allowExpressions, CancellationToken cancellationToken)
        {
            List<BreakpointSpec> requested;
            try { requested = ReadBreakpointSpecs(argumentsJson); }
            catch (JsonException) { return new ToolResult(true, Json.Object(("error", "arguments were not valid JSON"))); }

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            // Prepare validates the whole batch first, so a single bad spec rejects the request
            // before any breakpoint is touched.
            var batch = Breakpoints.Prepare(requested, RelativePathRoot(), allowExpressions);
            if (batch.Error != null)
                return new ToolResult(true, Json.Object(("error", batch.Error)));
            // The tag comes from _conversationId, which may be null. The note added further down
            // covers that case.
            var tag = Breakpoints.Tag(_conversationId);

            var applied = new List<object>(batch.Specs.Count);
            int set = 0, failed = 0, conflicts = 0;
            foreach (var spec in batch.Specs)
            {
                // This check sits outside the try below, so a cancellation stops the batch instead
                // of being recorded as a per-spec failure.
                cancellationToken.ThrowIfCancellationRequested();
                string error = null, blocked = null;
                try
                {
                    var existing = FindBreakpointAt(spec.File, spec.Line);
                    // Decide chooses the action: a breakpoint tagged as ours is replaced, someone
                    // else's is left alone and reported, and an empty line just gets a new
                    // breakpoint.
                    switch (Breakpoints.Decide(existing != null, existing?.Mine ?? false))
                    {
                        case ExistingBreakpointAction.Replace:
                            existing.Remove();
                            error = PlaceBreakpoint(spec, tag);
                            break;
                        case ExistingBreakpointAction.Refuse:
                            blocked = existing.Describe();
                            break;
                        default:
                            error = PlaceBreakpoint(spec, tag);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception is kept as this spec's error, so the remaining specs are still
                    // tried.
                    error = ex.Message;
                }

                // Each spec counts exactly once, as set, conflict or failed.
                if (error == null && blocked == null) set++; else if (blocked != null) conflicts++; else failed++;
                // The error field holds either the failure message or the description of the
                // conflicting breakpoint. printOnly is true only when a print message was given.
                applied.Add(new { file = spec.File, line = spec.Line, condition = spec.Condition, hitCount = spec.HitCount, printMessage = spec.PrintMessage, reason = spec.Reason, printOnly = spec.PrintMessage != null ? (bool?)true : null, status = blocked != null ? "conflict" : (error == null ? "set" : "failed"), error = error ?? blocked });
            }

            var notes = new List<string>(batch.Notes);
            if (set > 0 && _conversationId == null)
                notes.Add("This conversation could not be identified, so these breakpoints are tagged as yours but not as belonging to any conversation: clear_breakpoints will only reach them with scope 'all'.");
            // For example, with 3 specs of which 1 is set, 1 fails and 1 conflicts, the summary
            // reads "Set 1 of 3 breakpoints; 1 failed, 1 already taken by the user."
            var payload = new
            {
                resultKind = "breakpoints",
                action = "set",
                requestId = NewRequestId(),
                summary = (set == batch.Specs.Count
                    ? "Set " + Plural(set, "breakpoint") + "."
                    : $"Set {set} of {batch.Specs.Count} breakpoints; " + string.Join(", ", new[] { failed > 0 ? $"{failed} failed" : null, conflicts > 0 ? $"{conflicts} already taken by the user" : null }.Where(part => part != null)) + "."),
                set, failed, conflicts, breakpoints = applied,
                notes = notes.Count > 0 ? notes : null,
            };
            // The result is an error only when nothing was set, so a partial success is not an
            // error. An empty batch also counts as an error.
            return new ToolResult(set == 0, JsonSerializer.Serialize(payload, JsonOptions));
        }

        /// <summary>The breakpoint, if any, already set at this location (see Breakpoints.Decide).</summary>
        private ExistingBreakpoint FindBreakpointAt(string file, int line)
        {
            // DTE breakpoints are read only on the UI thread, and this throws when called from any
            // other thread.
            ThreadHelper.ThrowIfNotOnUIThread("FindBreakpointAt");
            // Both paths are canonicalised and compared case-insensitively, so different spellings
            // of the same file still match.
            var wanted = AgentPath.Canonical(file);
            try
            {
                foreach (EnvDTE.Breakpoint bp in _dte.Debugger.Breakpoints)
                {
                    try
                    {
                        // The line comparison comes first because it is cheaper than
                        // canonicalising the path.
                        if (bp.FileLine != line) continue;
                        if (!string.Equals(AgentPath.Canonical(bp.File), wanted, StringComparison.OrdinalIgnoreCase)) continue;
                        string tag = null;
                        // A breakpoint whose Tag cannot be read, or that is not a Breakpoint2,
                        // gets a null tag and so is not counted as mine.
                        try { tag = (bp as Breakpoint2)?.Tag; } catch (Exception) { }
                        // The first breakpoint matching both line and file is returned, and any
                        // later ones at the same place are ignored.
                        return new ExistingBreakpoint { Breakpoint = bp, Mine = Breakpoints.IsAgentTag(tag), Condition = Blank(bp.Condition), HitCount = bp.HitCountTarget };
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            // A breakpoint whose properties throw is skipped, and a failed enumeration also ends
            // here, so both cases look like no existing breakpoint.
            return null;
        }
    }
}
