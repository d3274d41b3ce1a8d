/*
 * Applies one Roslyn code fix to a document in the live Visual Studio workspace, driven by JSON
 * arguments that name a file and optionally a line, column, diagnostic id, fix title and scope.
 * The arguments are parsed and checked first, then the document is resolved and its diagnostics on
 * the line (or in the whole file) are collected. Each matching code-fix provider is asked for
 * actions, one action is chosen by title or by being the only one, and for document scope it is
 * widened to the provider's fix-all when possible. The change is computed off the UI thread,
 * applied and saved on the main thread, and then what is still fixable is counted again. Every
 * failure path returns a ToolResult whose first argument is true with an error JSON; only the
 * final success path passes false.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using GalviVo.Core.Ide;

namespace GalviVo.Ide
{
    public sealed partial class VsToolCatalog : IToolCatalog
    {
        /// <summary>
        /// Exceptions from providers and fix computation are swallowed only while cancellation is
        /// not requested, so a cancelled call surfaces as an OperationCanceledException instead of
        /// an error result.
        /// </summary>
        public async Task<ToolResult> ApplyCodeFixAsync(string argumentsJson, CancellationToken cancellationToken)
        {
            Microsoft.CodeAnalysis.Workspace workspace = Workspace;
            // This check runs before the arguments are parsed, so a session without a workspace or
            // code-fix providers reports that even when the JSON is malformed.
            if (workspace == null || CodeFixProviders == null || CodeFixProviders.Count == 0)
            {
                return new ToolResult(true, Json.Object(("error", "code fixes are not available in this session")));
            }

            string filePath;
            int lineNumber;
            int column;
            string diagnosticId;
            string fixTitle;
            string scopeText;
            // Only JsonException is turned into an error result; any other exception thrown by
            // ReadFixArguments propagates to the caller.
            try
            {
                (filePath, lineNumber, column, diagnosticId, fixTitle, scopeText) = ReadFixArguments(argumentsJson);
            }
            catch (JsonException)
            {
                return new ToolResult(true, Json.Object(("error", "arguments were not valid JSON")));
            }

            if (string.IsNullOrWhiteSpace(filePath)) return new ToolResult(true, Json.Object(("error", "the 'file' argument is required")));
            if (!CodeFixScopes.TryParse(scopeText, out var scope, out var scopeError)) return new ToolResult(true, Json.Object(("error", scopeError)));
            // Validate returns an error message for an unacceptable combination of scope, line and
            // id, and null when the combination is accepted.
            var invalid = CodeFixScopes.Validate(scope, lineNumber, diagnosticId);
            if (invalid != null) return new ToolResult(true, Json.Object(("error", invalid)));

            var solution = workspace.CurrentSolution;
            // A null document means either no match or an ambiguous fragment; matches tells them
            // apart, and at most 25 candidates are listed, with truncated set when there are more.
            var document = ResolveDocument(solution, filePath, out var matches);
            if (document == null)
            {
                if (matches.Count > 1)
                {
                    return new ToolResult(true, JsonSerializer.Serialize(new
                    {
                        error = $"'{filePath}' matches {matches.Count} files in the solution, so it is ambiguous " + "and nothing was changed. Re-issue with one of the paths below (a longer fragment is enough).",
                        matches = matches.Take(25),
                        truncated = matches.Count > 25
                    }, JsonOptions));
                }
                return new ToolResult(true, Json.Object(("error", "no document open in the solution for '" + filePath + "'")));
            }

            var text = await document.GetTextAsync(cancellationToken).ConfigureAwait(false);
            if (lineNumber >= 1 && lineNumber > text.Lines.Count) return new ToolResult(true, Json.Object(("error", $"line {lineNumber} is past the end of '{filePath}' ({text.Lines.Count} lines)")));

            // Document scope with a line still searches only that line; fix-all later widens the
            // edit to the file.
            bool wholeDocument = scope == CodeFixScope.Document && lineNumber < 1;
            var span = wholeDocument ? new TextSpan(0, text.Length) : text.Lines[lineNumber - 1].Span;
            var diagnostics = await GetDiagnosticsAtAsync(document, span, diagnosticId, cancellationToken).ConfigureAwait(false);
            // The id filter is applied here whatever GetDiagnosticsAtAsync did with it, and it
            // ignores case, so 'cs0168' matches 'CS0168'.
            if (!string.IsNullOrEmpty(diagnosticId)) diagnostics = diagnostics.Where(d => string.Equals(d.Id, diagnosticId, StringComparison.OrdinalIgnoreCase)).ToList();
            // A column of 0 or less means any column on the line.
            var atColumn = column > 0 ? diagnostics.Where(d => ColumnOf(d) == column).ToList() : diagnostics;

            // When a column was given but the line has other diagnostics, foundAt lists their ids
            // and columns so the caller can retry with a correct column.
            if (atColumn.Count == 0)
            {
                var location = lineNumber >= 1 ? $"on line {lineNumber} of '{filePath}'" : $"in '{filePath}'";
                var what = string.IsNullOrEmpty(diagnosticId) ? "diagnostic" : "diagnostic with id '" + diagnosticId + "'";
                return new ToolResult(true, JsonSerializer.Serialize(new
                {
                    error = column > 0 && diagnostics.Count > 0 ? $"no {what} at column {column} {location}" : wholeDocument ? $"no {what} anywhere in '{filePath}', so there is nothing to fix" : $"no {what} found {location}",
                    foundAt = column > 0 ? diagnostics.Take(25).Select(d => new { diagnosticId = d.Id, column = ColumnOf(d), message = d.GetMessage() }) : null
                }, JsonOptions));
            }
            diagnostics = atColumn;

            // In whole-document mode only the earliest diagnostic by start position is tried,
            // because fix-all is expected to cover the others later.
            var candidates = wholeDocument ? diagnostics.OrderBy(d => d.Location.SourceSpan.Start).Take(1).ToList() : diagnostics;
            var fixes = new List<(CodeAction action, Diagnostic diag, CodeFixProvider provider)>();
            foreach (var diag in candidates)
            {
                foreach (var provider in ProvidersFor(diag.Id))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var actions = new List<CodeAction>();
                    // The registration callback adds into a fresh list per provider, so each
                    // action stays paired with the provider and diagnostic that offered it.
                    var context = new CodeFixContext(document, diag, (a, _) => actions.Add(a), cancellationToken);
                    // A provider that throws is skipped and the loop moves on to the next one.
                    try { await provider.RegisterCodeFixesAsync(context).ConfigureAwait(false); } catch (Exception) when (!cancellationToken.IsCancellationRequested) { continue; }
                    // Each registered action is expanded through CodeFixActions.Applicable before
                    // it is recorded.
                    foreach (var act in actions) foreach (var applicable in CodeFixActions.Applicable(act, 0)) fixes.Add((applicable, diag, provider));
                }
            }

            if (fixes.Count == 0)
            {
                return new ToolResult(true, JsonSerializer.Serialize(new
                {
                    error = wholeDocument
                        ? $"no code fix is available for '{diagnosticId}' in '{filePath}' — it is reported {diagnostics.Count} time{(diagnostics.Count == 1 ? "" : "s")} but no code-fix provider offers a fix for it"
                        : "no code fix is available for the diagnostic(s) on this line",
                    diagnostics = candidates.Take(25).Select(d => new { diagnosticId = d.Id, line = LineOf(d), column = ColumnOf(d), message = d.GetMessage() })
                }, JsonOptions));
            }

            int remaining = 0;
            List<int> remainingColumns = null;
            (CodeAction action, Diagnostic diag, CodeFixProvider provider) chosen;
            // Selection order: an exact ordinal title match takes the first such fix; otherwise a
            // single fix is taken; otherwise fixes that all share one title take the first;
            // anything else is ambiguous.
            if (!string.IsNullOrEmpty(fixTitle))
            {
                var titled = fixes.Where(f => string.Equals(f.action.Title, fixTitle, StringComparison.Ordinal)).ToList();
                if (titled.Count == 0)
                {
                    return new ToolResult(true, JsonSerializer.Serialize(new
                    {
                        error = "no offered fix titled '" + fixTitle + "'",
                        fixes = fixes.Take(25).Select(f => new { title = f.action.Title, diagnosticId = f.diag.Id, column = ColumnOf(f.diag) })
                    }, JsonOptions));
                }
                chosen = titled[0];
                // The count is provisional and is recomputed after applying; e.g. three
                // same-titled fixes at columns 5, 12 and 12 give remaining 2 and remainingColumns
                // [12].
                remaining = titled.Count - 1;
                remainingColumns = titled.Skip(1).Select(f => ColumnOf(f.diag)).Distinct().OrderBy(c => c).ToList();
            }
            else if (fixes.Count == 1)
            {
                chosen = fixes[0];
            }
            else if (DistinctTitles(fixes).Count == 1)
            {
                chosen = fixes[0];
                remaining = fixes.Count - 1;
                remainingColumns = fixes.Skip(1).Select(f => ColumnOf(f.diag)).Distinct().OrderBy(c => c).ToList();
            }
            else
            {
                // Offers are grouped by ordinal title with their occurrence count and distinct
                // columns, so the caller can pick a fixTitle.
                return new ToolResult(true, JsonSerializer.Serialize(new
                {
                    error = $"{DistinctTitles(fixes).Count} different fixes apply here; re-issue with 'fixTitle' to choose one.",
                    fixes = fixes.GroupBy(f => f.action.Title, StringComparer.Ordinal).Take(25).Select(g => new { title = g.Key, diagnosticId = g.First().diag.Id, occurrences = g.Count(), columns = g.Select(x => ColumnOf(x.diag)).Distinct().OrderBy(c => c).ToList() })
                }, JsonOptions));
            }

            int fixLine = LineOf(chosen.diag);
            int fixColumn = ColumnOf(chosen.diag);
            CodeAction toApply = chosen.action;
            var appliedScope = scope;
            string scopeNote = null;
            // Fix-all runs in Document scope with the chosen action's equivalence key and only the
            // chosen diagnostic id; without a fix-all provider, or when it throws or returns null,
            // it falls back to the single fix and records why in scopeNote.
            if (scope == CodeFixScope.Document)
            {
                var fixAll = TryGetFixAllProvider(chosen.provider);
                if (fixAll == null)
                {
                    appliedScope = CodeFixScope.Line;
                    scopeNote = "the code-fix provider for " + chosen.diag.Id + " does not support fix-all";
                }
                else
                {
                    CodeAction fixAllAction = null;
                    try
                    {
                        var fixAllContext = new FixAllContext(document, chosen.provider, FixAllScope.Document, chosen.action.EquivalenceKey, new[] { chosen.diag.Id }, new DocumentDiagnosticProvider(chosen.diag.Id), cancellationToken);
                        fixAllAction = await fixAll.GetFixAsync(fixAllContext).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        // Setting the note here keeps the generic "produced no action" note from
                        // replacing the exception details.
                        scopeNote = "computing the fix-all failed (" + ex.GetType().Name + ": " + ex.Message + ")";
                    }
                    if (fixAllAction == null)
                    {
                        appliedScope = CodeFixScope.Line;
                        if (scopeNote == null) scopeNote = "the fix-all provider for " + chosen.diag.Id + " produced no action";
                    }
                    else
                    {
                        toApply = fixAllAction;
                    }
                }
            }

            ImmutableArray<CodeActionOperation> operations;
            try
            {
                // Computing the operations does not touch the workspace, so a failure here leaves
                // the files unchanged.
                operations = await toApply.GetOperationsAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                return new ToolResult(true, Json.Object(("error", "'" + toApply.Title + "' for " + chosen.diag.Id + " could not be computed (" + ex.GetType().Name + ": " + ex.Message + "), so nothing was applied.")));
            }

            // Only the first ApplyChangesOperation is used; operations of other kinds are ignored.
            var apply = operations.OfType<ApplyChangesOperation>().FirstOrDefault();
            if (apply == null) return new ToolResult(true, Json.Object(("error", "the fix produced no applicable code changes")));
            var changed = apply.ChangedSolution;

            var (documentsChanged, editsApplied, fileChanges) = await SummarizeSolutionChangesAsync(solution, changed, cancellationToken).ConfigureAwait(false);
            // A fix that yields no edits, no changed documents and no structural change is
            // reported as an error, so the caller is not told something was applied.
            if (documentsChanged == 0 && editsApplied == 0 && !HasStructuralChanges(solution, changed))
            {
                return new ToolResult(true, Json.Object(("error", "'" + chosen.action.Title + "' for " + chosen.diag.Id + " "
                    + (appliedScope == CodeFixScope.Document ? "across '" + document.Name + "' " : $"at line {fixLine}, column {fixColumn} ")
                    + "produced no change, so nothing was applied. Either an earlier fix already resolved it, or this is a diagnostic Roslyn reports but its own fix does not resolve. Re-run get_diagnostics: if it is gone, carry on; if it is still reported, edit the file directly — retrying this tool cannot help.")));
            }

            // TryApplyChanges and saving run on the UI thread; everything before this point stays
            // on background threads.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            bool appliedOk;
            try
            {
                // TryApplyChanges returns false when the workspace has moved on from the solution
                // read before the fix was computed.
                appliedOk = workspace.TryApplyChanges(changed);
            }
            catch (Exception ex)
            {
                return new ToolResult(true, Json.Object(("error", "could not apply the fix: " + ex.Message)));
            }
            if (!appliedOk) return new ToolResult(true, Json.Object(("error", "could not apply the fix — the solution changed underneath it; re-read and try again")));
            SaveChangedDocuments(solution, changed);

            List<int> remainingLines = null;
            // Counts are taken again from the updated solution after switching back to the thread
            // pool; line scope limits the search to the requested line, while document scope
            // passes null to search the whole file.
            if (remaining > 0 || scope == CodeFixScope.Document)
            {
                var current = workspace.CurrentSolution;
                await TaskScheduler.Default;
                var stillOffered = await FindFixableLocationsAsync(diagnosticId, chosen.action.Title, current, document.Id, cancellationToken, scope != CodeFixScope.Document ? lineNumber : null).ConfigureAwait(false);
                remaining = stillOffered.Count;
                // Columns are reported only for line scope and lines only for document scope; the
                // other list stays null.
                remainingColumns = remaining <= 0 || scope != CodeFixScope.Line ? null : stillOffered.Select(r => r.Column).Distinct().OrderBy(c => c).ToList();
                remainingLines = remaining > 0 && scope == CodeFixScope.Document ? stillOffered.Select(r => r.Line).Distinct().OrderBy(l => l).ToList() : null;
            }

            var where = appliedScope == CodeFixScope.Document ? "to every occurrence in '" + document.Name + "'" : $"at line {fixLine}, column {fixColumn}";
            var note = scopeNote == null ? string.Empty : " NOTE: scope 'document' was requested but " + scopeNote + ", so only this one occurrence was fixed.";
            // E.g. line scope with one remaining offer at column 12 appends " 1 more diagnostic on
            // this line still offers the same fix (column 12) — re-run to apply the next one."
            var more = remaining == 0
                ? string.Empty
                : scope == CodeFixScope.Document
                    ? $" {remaining} occurrence{(remaining == 1 ? "" : "s")} in the file still offer{(remaining == 1 ? "s" : "")} the same fix (line{(remainingLines.Count == 1 ? "" : "s")} {string.Join(", ", remainingLines)}) — re-run to continue."
                    : $" {remaining} more diagnostic{(remaining == 1 ? "" : "s")} on this line still offer{(remaining == 1 ? "s" : "")} the same fix (column{(remainingColumns.Count == 1 ? "" : "s")} {string.Join(", ", remainingColumns)}) — re-run to apply the next one.";
            var message = "Applied '" + chosen.action.Title + "' for " + chosen.diag.Id + " " + where + " — "
                + $"{editsApplied} edit{(editsApplied == 1 ? "" : "s")} in {documentsChanged} file{(documentsChanged == 1 ? "" : "s")}. "
                + "Applied and saved in Visual Studio — undo with Ctrl+Z." + note + more;

            // remainingOpportunities is null rather than 0 when nothing is left, and
            // fileChangesTruncated is set when the summary returned 200 or more file entries.
            return new ToolResult(false, JsonSerializer.Serialize(new
            {
                message,
                applied = true,
                scope = appliedScope == CodeFixScope.Document ? "document" : "line",
                scopeNote,
                diagnostic = new { diagnosticId = chosen.diag.Id, line = fixLine, column = fixColumn, message = chosen.diag.GetMessage() },
                fix = chosen.action.Title,
                remainingOpportunities = remaining > 0 ? remaining : (int?)null,
                remainingColumns,
                remainingLines,
                documentsChanged,
                editsApplied,
                fileChangesTruncated = fileChanges.Count >= 200,
                fileChanges
            }, JsonOptions));
        }
    }
}
