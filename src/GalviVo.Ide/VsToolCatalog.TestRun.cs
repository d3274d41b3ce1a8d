/*
 * Runs the solution's test projects for run_tests and reports the outcome as a testRun JSON
 * payload. The filter argument is read, old result folders are pruned and a single solution-level
 * run settings file is looked up. Old-style projects' output assemblies are read from DTE on the
 * UI thread before RunTestProjectsAsync uses them. Each project is then run as a child process
 * through dotnet or vstest.console, writing a TRX file into one folder per run. Those TRX reports
 * are summed into counts and a capped failure list, and any project that produced no report
 * becomes a note instead of aborting the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using GalviVo.Core.Ide;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace GalviVo.Ide
{
    public sealed partial class VsToolCatalog : IToolCatalog
    {
        /// <summary>Cap on failed tests reported in one run_tests payload.</summary>
        private const int MaxFailuresReported = 20;

        /// <summary>Runs kept in <see cref="TestResultsRoot"/>; older ones are pruned.</summary>
        private const int TestRunsKept = 20;

        /// <summary>Each run writes its results in its own folder here, beside the logs and outside the solution.</summary>
        private static string TestResultsRoot => Path.Combine(Path.GetDirectoryName(ToolErrorLog.Directory), "TestResults");

        /// <summary>run_tests' 'filter': a test name or a list of them, matched as part of the fully qualified name.</summary>
        private static (TestFilterSpec Spec, string Failure) ReadFilterSpec(string argumentsJson)
        {
            try
            {
                // A missing filter gives null, which becomes an empty spec; RunTestsAsync treats
                // an empty spec as no filter.
                var names = ReadStringArray(argumentsJson, "filter") ?? new List<string>();
                return (new TestFilterSpec(names), null);
            }
            catch (JsonException ex)
            {
                // Only malformed JSON is caught here; the message is returned, and the caller
                // turns it into an error result.
                return (TestFilterSpec.Empty, "arguments were not valid JSON: " + ex.Message);
            }
        }

        /// <summary>Keeps the newest run folders. Best effort: a folder in use stays.</summary>
        private static void PruneOldTestResults(string root)
        {
            if (!Directory.Exists(root)) return;
            // Folders are sorted newest first by creation time, and every folder after the first
            // TestRunsKept is deleted. With 23 folders, the three oldest go. Pruning runs before
            // the new run folder is created, so up to 21 can exist once a run ends.
            foreach (var old in new DirectoryInfo(root).GetDirectories().OrderByDescending(d => d.CreationTimeUtc).Skip(TestRunsKept))
            {
                // A folder that cannot be deleted, for example one still in use, is kept, and
                // pruning moves on to the next.
                try { old.Delete(recursive: true); }
                catch (Exception) { }
            }
        }

        /// <summary>The run settings file at the solution's folder, if exactly one is there, and a note when several are.</summary>
        private static (string Path, string Note) FindSolutionRunSettings(string root)
        {
            // Only the top level of the folder is searched, and a missing folder counts as having
            // no settings files.
            var found = Directory.Exists(root) ? Directory.GetFiles(root, "*.runsettings") : Array.Empty<string>();
            // No file gives (null, null). One file gives its path with no note. Two or more give
            // no path, only the note, so no settings are applied.
            if (found.Length <= 1) return (found.FirstOrDefault(), null);
            return (null, "several run settings files are in the solution's folder (" + string.Join(", ", found.Select(Path.GetFileName))
                + "), so none was used.");
        }

        /// <summary>The output assembly of each old-style test project in the active configuration, as Visual Studio builds it.</summary>
        private async Task<Dictionary<string, string>> ResolveLegacyOutputAssembliesAsync(IReadOnlyList<TestProject> testProjects, CancellationToken cancellationToken)
        {
            var assemblies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The comparison ignores case so these paths can be matched against DTE's project
            // FullName values.
            var legacy = new HashSet<string>(testProjects.Where(t => t.Kind == TestProjectKind.LegacyDotNetFramework).Select(t => t.ProjectFile), StringComparer.OrdinalIgnoreCase);
            // When there are no legacy projects, the switch to the UI thread is skipped.
            if (legacy.Count == 0) return assemblies;
            // DTE project objects must be read on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            foreach (Project project in EnumerateProjects(_dte.Solution, null))
            {
                try
                {
                    // This check sits inside the try, so a project whose FullName or properties
                    // throw is skipped.
                    if (!legacy.Contains(project.FullName)) continue;
                    var outputPath = (string)project.ConfigurationManager.ActiveConfiguration.Properties.Item("OutputPath").Value;
                    var fileName = (string)project.Properties.Item("OutputFileName").Value;
                    // OutputPath is relative to the project's folder. For C:\s\T\T.csproj with
                    // OutputPath bin\Debug\ and OutputFileName T.dll, the result is
                    // C:\s\T\bin\Debug\T.dll.
                    assemblies[project.FullName] = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(project.FullName), outputPath, fileName));
                }
                catch (Exception)
                {
                    // Left out: the run notes that the project's assembly is unknown.
                }
            }
            // A legacy project with no entry here is reported as not run by RunTestProjectsAsync.
            return assemblies;
        }

        /// <summary>
        /// Runs each test project with its own runner, writing a TRX file per project into one
        /// folder for this run, and reports the counts and failures the chat's test-run card reads.
        /// </summary>
        private async Task<ToolResult> RunTestProjectsAsync(IReadOnlyList<TestProject> testProjects, TestFilterSpec filterSpec, string configuration,
            string resultsRoot, string workspaceRoot, (string Path, string Note) runSettings, List<string> solutionNotes,
            Dictionary<string, string> legacyAssemblies, CancellationToken cancellationToken)
        {
            // The name is a UTC timestamp to the second plus part of a new request id, so two runs
            // in the same second get different folders.
            string runFolder = Path.Combine(resultsRoot, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + NewRequestId().Substring(0, 8));
            Directory.CreateDirectory(runFolder);
            // The list is copied so the caller's list is not changed.
            var notes = new List<string>(solutionNotes);
            if (runSettings.Note != null) notes.Add(runSettings.Note);

            string vsTestConsole = null;
            if (testProjects.Any(t => t.Kind == TestProjectKind.LegacyDotNetFramework))
            {
                // _dte is read on the UI thread. The await of TaskScheduler.Default below moves
                // back to the pool before any process starts.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
                // vstest.console ships with Visual Studio, beside devenv.exe.
                string candidate = Path.Combine(Path.GetDirectoryName(_dte.FullName) ?? string.Empty, "Extensions", "TestPlatform", "vstest.console.exe");
                // A null value here means every legacy project is skipped with a note.
                vsTestConsole = File.Exists(candidate) ? candidate : null;
                await TaskScheduler.Default;
            }

            var trxFiles = new List<string>();
            var failures = new List<TrxFailure>();
            int total = 0, passed = 0, failed = 0, skipped = 0;
            foreach (var test in testProjects)
            {
                string name = Path.GetFileNameWithoutExtension(test.ProjectFile);
                // This is where the file is expected. Legacy runs pass this full path to the
                // logger. The dotnet runs pass only the file name plus --results-directory
                // runFolder, so their file lands at the same path that is checked after the run.
                string trx = Path.Combine(runFolder, name + ".trx");
                // The same filter applies to every project; null means the filter option is left
                // off.
                string filter = TestRunCommands.FilterExpression(filterSpec);
                string exe = "dotnet", args;
                if (test.Kind == TestProjectKind.LegacyDotNetFramework)
                {
                    // A project with no resolved assembly leaves assembly null.
                    legacyAssemblies.TryGetValue(test.ProjectFile, out var assembly);
                    if (vsTestConsole == null || assembly == null)
                    {
                        notes.Add(name + " is an old-style .NET Framework test project and was not run: "
                            + (vsTestConsole == null ? "vstest.console.exe was not found beside Visual Studio." : "its output assembly could not be read from the project."));
                        continue;
                    }
                    exe = vsTestConsole;
                    args = TestRunCommands.Quote(assembly) + " /logger:" + TestRunCommands.Quote("trx;LogFileName=" + trx) + " /ResultsDirectory:" + TestRunCommands.Quote(runFolder)
                        + (filter == null ? string.Empty : " /TestCaseFilter:" + TestRunCommands.Quote(filter))
                        + (runSettings.Path == null ? string.Empty : " /Settings:" + TestRunCommands.Quote(runSettings.Path));
                }
                else
                {
                    // A Microsoft Testing Platform project is its own runner: it is run with the platform's options.
                    args = (test.Kind == TestProjectKind.MicrosoftTestingPlatform
                            ? "run --project " + TestRunCommands.Quote(test.ProjectFile) + " -c " + TestRunCommands.Quote(configuration) + " -- --report-trx --report-trx-filename " + TestRunCommands.Quote(name + ".trx")
                            : "test " + TestRunCommands.Quote(test.ProjectFile) + " -c " + TestRunCommands.Quote(configuration) + " --logger " + TestRunCommands.Quote("trx;LogFileName=" + name + ".trx"))
                        + " --results-directory " + TestRunCommands.Quote(runFolder)
                        + (filter == null ? string.Empty : " --filter " + TestRunCommands.Quote(filter))
                        + (runSettings.Path == null ? string.Empty : " --settings " + TestRunCommands.Quote(runSettings.Path));
                }

                // The exact command line is logged for troubleshooting.
                TestRunDebugLog.Write($"run_tests: {exe} {args}");
                // Cancellation kills the process and throws out of this loop; earlier projects'
                // results are not reported.
                var (exitCode, output) = await RunProcessAsync(exe, args, workspaceRoot, cancellationToken).ConfigureAwait(false);
                // Whether a TRX file exists, not the exit code, decides whether the project
                // reported. A non-zero exit code with a TRX file is still read as results.
                if (!File.Exists(trx))
                {
                    // The output is trimmed and passed to OutputTail.Keep with a limit of 2000.
                    notes.Add($"{name}: the runner wrote no results (exit code {exitCode}). Its last output:\n" + OutputTail.Keep(output.Trim(), 2000, out _));
                    continue;
                }
                var report = TrxReport.Read(trx);
                trxFiles.Add(trx);
                // Counts are summed across every project that wrote a TRX file.
                total += report.Total; passed += report.Passed; failed += report.Failed; skipped += report.Skipped;
                failures.AddRange(report.Failures);
            }

            // Files were written but no tests were counted. The note says whether the filter
            // excluded everything or the projects simply had no tests.
            if (trxFiles.Count > 0 && total == 0)
                notes.Add(filterSpec.IsEmpty ? "the test projects ran but reported no tests." : "no test matched the filter (" + filterSpec.Describe() + ").");
            // succeeded needs every project to report, no failures and at least one test. With
            // three projects where one legacy project was skipped, trxFiles.Count is 2 against 3,
            // so the run is false even if every test passed. Messages over 1000 characters are cut
            // and end with an ellipsis. Line numbers of 0 or less become null.
            var payload = new
            {
                resultKind = "testRun",
                // One project's run is one file; several share this run's folder.
                resultsFile = trxFiles.Count == 1 ? trxFiles[0] : runFolder,
                succeeded = trxFiles.Count == testProjects.Count && failed == 0 && total > 0,
                total, passed, failed, skipped,
                truncatedFailures = failures.Count > MaxFailuresReported,
                failures = failures.Take(MaxFailuresReported).Select(f => new
                {
                    name = f.Name,
                    message = f.Message == null || f.Message.Length <= 1000 ? f.Message : f.Message.Substring(0, 1000) + "…",
                    file = f.File,
                    line = f.Line > 0 ? f.Line : (int?)null,
                    testFile = f.TestFile,
                    testLine = f.TestLine > 0 ? f.TestLine : (int?)null,
                }),
                notes = notes.Count > 0 ? notes : null,
            };
            // Failing tests are a result; only a run in which no project reported anything is an error.
            return new ToolResult(trxFiles.Count == 0, JsonSerializer.Serialize(payload, JsonOptions));
        }

        /// <summary>Runs a command to its end (killed on cancellation) and returns its exit code and its output.</summary>
        private static async Task<(int ExitCode, string Output)> RunProcessAsync(string exe, string args, string workingDirectory, CancellationToken cancellationToken)
        {
            // Standard output and standard error are both redirected and merged into one text, in
            // arrival order.
            var start = new ProcessStartInfo(exe, args)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = new System.Diagnostics.Process { StartInfo = start };
            var output = new StringBuilder();
            // The handlers can run on different threads, so the builder is locked. A null Data
            // marks the end of that stream.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            // Start must come before the Begin…ReadLine calls.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // On cancellation the process is killed. Errors from Kill, such as the process having
            // already exited, are ignored.
            using (cancellationToken.Register(() => { try { process.Kill(); } catch (Exception) { } }))
            {
                // WaitForExit blocks, so it runs on a pool thread. It is given
                // CancellationToken.None because the kill, not the token, ends the wait.
                await Task.Run(() => process.WaitForExit(), CancellationToken.None).ConfigureAwait(false);
            }
            // Once cancelled, the killed process's code and output are not returned.
            cancellationToken.ThrowIfCancellationRequested();
            // The lock keeps the final read from interleaving with a late output handler.
            lock (output) return (process.ExitCode, output.ToString());
        }
    }
}
