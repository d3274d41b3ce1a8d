/*
 * Gathers diagnostics for the IDE tools from Roslyn and the Error List, finds where a registered
 * code fix could apply, and flattens the DTE project tree through solution folders.
 * CollectDiagnosticsAsync chooses its sources by scope and by whether a Roslyn workspace exists,
 * and passes one shared list and one DiagnosticDeduper to every reader. FindFixableLocationsAsync
 * asks each code fix provider for its actions and records a diagnostic's position as soon as one
 * action matches. EnumerateProjects hands each top-level project to EnumerateProject, which
 * recurses into solution folders; both run on the UI thread and report unreadable projects as text
 * in an optional skipped list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalviVo.Core.Ide;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using DiagnosticSeverity = GalviVo.Core.Ide.DiagnosticSeverity;

namespace GalviVo.Ide
{
    public sealed partial class VsToolCatalog : IToolCatalog
    {
        // ------------------------------ diagnostics -----------------------------

        /// <summary>
        /// Collects compiler diagnostics, then analyzer diagnostics unless only the compiler scope was asked for,
        /// then Error List entries for the full scope. Without a Roslyn workspace only the Error List is read.
        /// Most severe first.
        /// </summary>
        private async Task<List<ToolDiagnostic>> CollectDiagnosticsAsync(
            DiagnosticSeverity minSeverity, string fileFilter, CancellationToken cancellationToken, string projectName, DiagnosticScope scope)
        {
            // Switches off the UI thread onto the thread pool, so all the reads that follow run in
            // the background.
            await TaskScheduler.Default;
            var diagnostics = new List<ToolDiagnostic>();
            // One deduper is passed to every reader below, so the same record of already-added
            // diagnostics spans all of them.
            var deduper = new DiagnosticDeduper();
            if (Workspace != null)
            {
                Solution solution = Workspace.CurrentSolution;
                await AddCompilerDiagnosticsAsync(solution, minSeverity, fileFilter, diagnostics, deduper, cancellationToken, projectName).ConfigureAwait(false);
                // Compiler scope stops after the compiler pass. Analyzers scope adds the analyzer
                // pass, and Full also reads the Error List.
                if (scope != DiagnosticScope.Compiler)
                    await AddAnalyzerDiagnosticsAsync(solution, minSeverity, fileFilter, diagnostics, deduper, cancellationToken).ConfigureAwait(false);
                if (scope == DiagnosticScope.Full)
                    await ReadErrorListTableAsync(minSeverity, fileFilter, true, deduper, diagnostics, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // With no workspace the Error List is the only source, and it is read with false
                // where the workspace branch passes true.
                await ReadErrorListTableAsync(minSeverity, fileFilter, false, deduper, diagnostics, cancellationToken).ConfigureAwait(false);
            }
            // OrderByDescending is stable, so diagnostics of equal severity keep the order in
            // which the readers added them.
            return diagnostics.OrderByDescending(d => d.Severity).ToList();
        }

        /// <summary>
        /// Line/column of every diagnostic in the document (or on one 1-based line) for which a registered
        /// code fix offers an action matching <paramref name="fixTitle"/>.
        /// </summary>
        private async Task<List<(int Line, int Column)>> FindFixableLocationsAsync(
            string diagnosticId, string fixTitle, Solution solution, DocumentId documentId, CancellationToken cancellationToken, int? line)
        {
            var locations = new List<(int Line, int Column)>();
            Document document = solution.GetDocument(documentId);
            if (document == null)
                return locations;

            SourceText text = await document.GetTextAsync(cancellationToken).ConfigureAwait(false);
            // A line outside 1..Lines.Count gives an empty result instead of an index exception.
            if (line.HasValue && (line.Value < 1 || line.Value > text.Lines.Count))
                return locations;

            TextSpan span = line.HasValue ? text.Lines[line.Value - 1].Span : new TextSpan(0, text.Length);
            List<Diagnostic> diagnostics = await GetDiagnosticsAtAsync(document, span, diagnosticId, cancellationToken).ConfigureAwait(false);
            // Re-filters by id, ignoring case, so only diagnostics with the requested id remain
            // whatever the helper returned.
            if (!string.IsNullOrEmpty(diagnosticId))
                diagnostics = diagnostics.Where(d => string.Equals(d.Id, diagnosticId, StringComparison.OrdinalIgnoreCase)).ToList();

            foreach (Diagnostic diagnostic in diagnostics)
            {
                foreach (CodeFixProvider provider in ProvidersFor(diagnostic.Id))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var actions = new List<CodeAction>();
                    // The callback keeps only the offered actions; the list of diagnostics each
                    // action applies to is ignored.
                    var context = new CodeFixContext(document, diagnostic, (action, applicable) => actions.Add(action), cancellationToken);
                    try
                    {
                        await provider.RegisterCodeFixesAsync(context).ConfigureAwait(false);
                    }
                    catch (Exception) when (!cancellationToken.IsCancellationRequested)
                    {
                        continue;
                    }
                    // An empty or null fixTitle accepts any offered action.
                    if (actions.Any(a => string.IsNullOrEmpty(fixTitle) || string.Equals(a.Title, fixTitle, StringComparison.OrdinalIgnoreCase)))
                    {
                        locations.Add((LineOf(diagnostic), ColumnOf(diagnostic)));
                        // Stops after the first matching provider, so each diagnostic adds at most
                        // one location.
                        break;
                    }
                }
            }
            return locations;
        }

        // ------------------------------- projects -------------------------------

        /// <summary>
        /// The project itself, or for a solution folder every project nested below it. Projects whose
        /// properties cannot be read are described in <paramref name="skipped"/> instead.
        /// </summary>
        private static IEnumerable<EnvDTE.Project> EnumerateProject(EnvDTE.Project project, List<string> skipped)
        {
            // This is an iterator, so the thread check runs when enumeration starts, not when the
            // method is called.
            ThreadHelper.ThrowIfNotOnUIThread();
            if (project == null)
                yield break;

            string kind;
            try
            {
                kind = project.Kind;
            }
            catch (Exception ex)
            {
                // If the kind cannot be read, the project yields nothing. It is described in
                // skipped, or silently dropped when skipped is null.
                skipped?.Add(DescribeSkippedProject(project, ex));
                yield break;
            }

            if (!string.Equals(kind, EnvDTE80.ProjectKinds.vsProjectKindSolutionFolder, StringComparison.OrdinalIgnoreCase))
            {
                yield return project;
                yield break;
            }

            // Children are collected into a list first because C# does not allow yield return
            // inside a try block that has a catch clause.
            var children = new List<EnvDTE.Project>();
            try
            {
                if (project.ProjectItems != null)
                {
                    foreach (EnvDTE.ProjectItem item in project.ProjectItems)
                    {
                        EnvDTE.Project subProject = null;
                        try
                        {
                            // An item whose SubProject cannot be read, or is null, is left out
                            // without any note in skipped.
                            subProject = item.SubProject;
                        }
                        catch
                        {
                        }
                        if (subProject != null)
                            children.Add(subProject);
                    }
                }
            }
            catch (Exception ex)
            {
                // If enumeration fails part way, the children already collected are still walked
                // below.
                skipped?.Add(DescribeSkippedProject(project, ex));
            }

            foreach (EnvDTE.Project child in children)
            {
                // Recurses, so folders nested inside folders are flattened to any depth.
                foreach (EnvDTE.Project nested in EnumerateProject(child, skipped))
                    yield return nested;
            }
        }

        /// <summary>Every project of the solution, flattened through solution folders.</summary>
        private static IEnumerable<EnvDTE.Project> EnumerateProjects(EnvDTE.Solution solution, List<string> skipped)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var projects = new List<EnvDTE.Project>();
            try
            {
                // Uses the same collect-then-yield pattern, so a failure while listing only
                // shortens the list.
                foreach (EnvDTE.Project project in solution.Projects)
                    projects.Add(project);
            }
            catch (Exception ex)
            {
                skipped?.Add("the solution's project list could not be read (" + ex.GetType().Name + ": " + ex.Message + ")");
            }

            foreach (EnvDTE.Project project in projects)
            {
                foreach (EnvDTE.Project nested in EnumerateProject(project, skipped))
                    yield return nested;
            }
        }

        // -------------------------------- types ---------------------------------

        private struct BreakpointFacts
        {
            public string File;
            public int Line;
            public bool Enabled;
            public string Condition;
            public int HitCount;
            public string Message;
            public string Tag;
        }

        /// <summary>
        /// The scope decides how much CollectDiagnosticsAsync reads: compiler only, compiler plus
        /// analyzers, or both plus the Error List.
        /// </summary>
        private enum DiagnosticScope
        {
            Compiler = 0,
            Analyzers = 1,
            Full = 2,
        }
    }
}
