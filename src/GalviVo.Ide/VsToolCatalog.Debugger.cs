/*
 * Serves the debugger tools: listing and clearing breakpoints, reading the Debug output pane,
 * evaluating expressions in a stopped frame, and placing breakpoints that carry an agent tag. Each
 * tool handler first parses its JSON arguments and answers bad input with a ToolResult whose first
 * argument is true. Only then does it switch to the main thread and touch the DTE automation
 * model. Agent breakpoints are told apart from the user's by their Tag, via Breakpoints.IsAgentTag
 * and IsFromConversation with _conversationId, and ApplyOurMarkers writes that Tag.
 * PlaceBreakpoint relies on ApplyOurMarkers to report any failure, and then deletes every
 * breakpoint it just created, so a failed request leaves nothing behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalviVo.Core.Ide;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;

namespace GalviVo.Ide;

public sealed partial class VsToolCatalog : IToolCatalog
{
    /// <summary>
    /// Lists the debugger's breakpoints, optionally only those in one file, flagging which ones the
    /// agent set and which came from this conversation.
    /// </summary>
    private async Task<ToolResult> ListBreakpointsAsync(string? argumentsJson, CancellationToken cancellationToken)
    {
        string? fileFilter;
        try
        {
            // Malformed JSON becomes an error result here, before any wait for the main thread.
            fileFilter = ReadOptionalString(argumentsJson, "file");
        }
        catch (JsonException)
        {
            return new ToolResult(true, Json.Object(("error", "arguments were not valid JSON")));
        }

        // Everything below reads DTE objects, so it runs after the switch, including resolving the
        // file filter.
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
        string? filter = ResolveFileFilter(fileFilter);

        var breakpoints = new List<object>();
        int agentCount = 0;
        int fromThisConversation = 0;
        try
        {
            // If enumeration throws partway through, the catch below discards the partial list and
            // returns an error instead.
            foreach (EnvDTE.Breakpoint raw in _dte.Debugger.Breakpoints)
            {
                if (!TryDescribe(raw, out BreakpointFacts facts))
                {
                    // Unreadable entries are added before the file filter is checked, so they
                    // still appear in a filtered listing and count toward count.
                    breakpoints.Add(new { error = "this breakpoint could not be read" });
                    continue;
                }

                // Uses the same KeyComparer as ClearBreakpointsAsync, so listing and clearing
                // agree on which breakpoints belong to a file.
                if (filter != null && !GalviVo.Core.Ide.Breakpoints.KeyComparer.Equals(facts.File ?? string.Empty, filter))
                {
                    continue;
                }

                bool isOurs = GalviVo.Core.Ide.Breakpoints.IsAgentTag(facts.Tag);
                // The conversation check runs only on agent tags, so a user breakpoint is never
                // counted as from this conversation.
                bool isThisConversation = isOurs && GalviVo.Core.Ide.Breakpoints.IsFromConversation(facts.Tag, _conversationId);
                if (isOurs) agentCount++;
                if (isThisConversation) fromThisConversation++;

                // Absent facts are sent as null: a hit count of 0 gives a null hitCount, a blank
                // message gives a null isTracepoint, and setInThisConversation is null for user
                // breakpoints.
                breakpoints.Add(new
                {
                    file = facts.File,
                    line = facts.Line,
                    enabled = facts.Enabled,
                    condition = Blank(facts.Condition),
                    hitCount = facts.HitCount > 0 ? facts.HitCount : (int?)null,
                    message = Blank(facts.Message),
                    isTracepoint = string.IsNullOrEmpty(facts.Message) ? (bool?)null : true,
                    setByAgent = isOurs,
                    setInThisConversation = isOurs ? isThisConversation : (bool?)null,
                });
            }
        }
        catch (Exception ex)
        {
            return new ToolResult(true, Json.Object(("error", "could not read the breakpoints: " + ex.Message)));
        }

        // count includes any unreadable entries, while setByAgentCount counts only readable
        // agent-tagged ones; the summary is also told whether a filter applied.
        var doc = new
        {
            tool = "breakpoints",
            view = "list",
            requestId = NewRequestId(),
            summary = SummariseListing(breakpoints.Count, agentCount, fromThisConversation, filter != null),
            count = breakpoints.Count,
            setByAgentCount = agentCount,
            breakpoints,
        };

        return new ToolResult(false, JsonSerializer.Serialize(doc, JsonOptions));
    }

    // Remove the breakpoints this agent set and leave the user's alone.
    private async Task<ToolResult> ClearBreakpointsAsync(string? argumentsJson, CancellationToken cancellationToken)
    {
        string? fileFilter;
        string scope;
        try
        {
            // With no scope argument, the clear covers only this conversation's breakpoints.
            scope = ReadOptionalString(argumentsJson, "scope") ?? "conversation";
            fileFilter = ReadOptionalString(argumentsJson, "file");
        }
        catch (JsonException)
        {
            return new ToolResult(true, Json.Object(("error", "arguments were not valid JSON")));
        }

        // Scope matching ignores case, so "ALL" works; any other value is rejected before
        // switching threads.
        bool everywhere = string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase);
        if (!everywhere && !string.Equals(scope, "conversation", StringComparison.OrdinalIgnoreCase))
        {
            return new ToolResult(true, Json.Object(("error",
                $"unknown scope '{scope}' — use 'conversation' (default, what you set in this conversation) or 'all' (everything you have set in this solution).")));
        }

        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
        string? filter = ResolveFileFilter(fileFilter);

        // Matches are collected during enumeration and deleted only after it ends, so the loop
        // never walks a collection it is changing.
        var found = new List<EnvDTE.Breakpoint>();
        var removed = new List<object>();
        int keptOutOfScope = 0;
        int fromOtherConversations = 0;
        try
        {
            foreach (EnvDTE.Breakpoint raw in _dte.Debugger.Breakpoints)
            {
                // Unreadable and user-set breakpoints are skipped entirely, so they are neither
                // removed nor counted in keptOutOfScope.
                if (!TryDescribe(raw, out BreakpointFacts facts) || !GalviVo.Core.Ide.Breakpoints.IsAgentTag(facts.Tag))
                {
                    continue;
                }

                // With scope 'all', every agent breakpoint is in scope; otherwise only those whose
                // tag matches _conversationId.
                bool inScope = everywhere || GalviVo.Core.Ide.Breakpoints.IsFromConversation(facts.Tag, _conversationId);
                bool inFile = filter == null || GalviVo.Core.Ide.Breakpoints.KeyComparer.Equals(facts.File ?? string.Empty, filter);
                if (inScope && inFile)
                {
                    found.Add(raw);
                    removed.Add(new { file = facts.File, line = facts.Line });
                }
                else
                {
                    keptOutOfScope++;
                    // Kept only by the scope: 'all' with the same file filter would remove it.
                    if (inFile) fromOtherConversations++;
                }
            }
        }
        catch (Exception ex)
        {
            return new ToolResult(true, Json.Object(("error", "could not read the breakpoints: " + ex.Message)));
        }

        // Each deletion is tried on its own: a failure does not stop the rest, and only the first
        // error message is kept for the notes.
        int deleted = 0;
        string? firstFailure = null;
        foreach (EnvDTE.Breakpoint raw in found)
        {
            try
            {
                raw.Delete();
                deleted++;
            }
            catch (Exception ex)
            {
                firstFailure ??= ex.Message;
            }
        }

        // The wording follows found, but the number reported is deleted; for example, 3 found and
        // 2 deleted reads as two removed, with the failure in the notes.
        string summary = found.Count == 0
            ? everywhere ? "No agent-set breakpoints to remove." : "No breakpoints were set in this conversation."
            : everywhere
                ? $"Removed {Plural(deleted, "breakpoint")} set by the agent, across all conversations."
                : $"Removed {Plural(deleted, "breakpoint")} set in this conversation.";

        var notes = new List<string>();
        // This hint appears only on a default-scope clear that found nothing here while agent
        // breakpoints from other conversations remain in the filtered file, or anywhere without a filter.
        if (found.Count == 0 && !everywhere && fromOtherConversations > 0)
        {
            notes.Add(Plural(fromOtherConversations, "breakpoint") +
                " set in earlier conversations remain; clearing with scope 'all' would remove those as well.");
        }

        // Partial failures are only noted, and the result is still reported as success.
        if (firstFailure != null)
        {
            notes.Add("At least one could not be removed: " + firstFailure);
        }

        // keptCount adds failed deletions to the out-of-scope ones; for example, 4 out of scope, 3
        // found and 2 deleted gives 4 + 1 = 5.
        var doc = new
        {
            tool = "breakpoints",
            view = "cleared",
            requestId = NewRequestId(),
            summary,
            scope = everywhere ? "all" : "conversation",
            removedCount = deleted,
            keptCount = keptOutOfScope + (found.Count - deleted),
            removed,
            notes = notes.Count > 0 ? notes : null,
        };

        // The result is an error only when there was something to remove and every deletion
        // failed; finding nothing is not an error.
        bool allFailed = found.Count > 0 && deleted == 0;
        return new ToolResult(allFailed, JsonSerializer.Serialize(doc, JsonOptions));
    }

    /// <summary>
    /// Returns the Debug pane's text, optionally filtered to lines containing a substring, then
    /// limited to the last tailLines lines and capped in size.
    /// </summary>
    private async Task<ToolResult> GetDebugOutputAsync(string? argumentsJson, CancellationToken cancellationToken)
    {
        string? contains;
        int? tailLines;
        try
        {
            contains = ReadOptionalString(argumentsJson, "contains");
            tailLines = ReadOptionalInt(argumentsJson, "tailLines");
        }
        catch (JsonException)
        {
            return new ToolResult(true, Json.Object(("error", "arguments were not valid JSON")));
        }

        // A null tailLines means no line limit; zero or a negative value is rejected.
        if (tailLines is int t && t < 1)
        {
            return new ToolResult(true, Json.Object((
                "error", $"tailLines was {t}; omit it for everything that fits, or pass 1 or more.")));
        }

        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
        DebugPaneRead read = ReadDebugPane();

        // A pane that could not be read is an error, while a pane never written to is a normal,
        // empty answer with totalLines 0.
        if (read.Outcome == DebugPaneOutcome.CouldNotRead)
        {
            return new ToolResult(true, Json.Object(("error", read.Summary)));
        }

        if (read.Outcome == DebugPaneOutcome.NeverWritten)
        {
            var neverWritten = new
            {
                tool = "Debug",
                summary = read.Summary,
                detail = Blank(read.Detail),
                totalLines = 0,
                text = (string?)null,
            };
            return new ToolResult(false, JsonSerializer.Serialize(neverWritten, JsonOptions));
        }

        string text = read.Text;
        // totalLines counts the whole pane before any filtering, so it stays the same whatever
        // contains and tailLines are.
        int total = text.Length == 0 ? 0 : text.Split('\n').Length;
        // Filtering happens before tailing: contains "x" with tailLines 5 gives the last five
        // matching lines, not the matches among the last five lines.
        IReadOnlyList<string> matching = OutputTail.LinesContaining(text, contains);
        IReadOnlyList<string> selected = OutputTail.LastLines(matching, tailLines);
        // TrimEnd drops a trailing newline so it does not add a blank last line; Keep then caps
        // the payload at MaxOutputChars.
        string payload = OutputTail.Keep(string.Join("\n", selected).TrimEnd(), MaxOutputChars, out bool wasTrimmed);
        // Lines are counted again after Keep, because the character cap may have cut some off.
        int returned = payload.Length == 0 ? 0 : payload.Split('\n').Length;
        // Tailing also counts as truncation: 40 matching lines with tailLines 10 gives
        // returnedLines 10, truncated true and matchingLines 40.
        bool truncated = wasTrimmed || returned < matching.Count;

        var doc = new
        {
            tool = "Debug",
            summary = selected.Count == 0
                ? string.IsNullOrEmpty(contains)
                    ? "The Debug output pane is empty."
                    : "No lines in the Debug output contain '" + contains + "'."
                : Plural(returned, "line") + " of debug output" +
                  (string.IsNullOrEmpty(contains) ? string.Empty : " containing '" + contains + "'") +
                  (truncated ? $", trimmed from {matching.Count}." : "."),
            detail = Blank(contains),
            returnedLines = returned,
            matchingLines = truncated ? matching.Count : (int?)null,
            totalLines = total,
            truncated,
            text = selected.Count == 0 ? null : payload,
        };

        return new ToolResult(false, JsonSerializer.Serialize(doc, JsonOptions));
    }

    // Evaluates a small list of expressions in a frame of the stopped program.
    private async Task<ToolResult> EvaluateExpressionsAsync(string? argumentsJson, bool allowSideEffects, CancellationToken cancellationToken)
    {
        // Evaluates the given expressions in one frame of the stopped program; allowSideEffects
        // decides whether evaluation may run code.
        List<string>? expressions;
        int? frameIndex;
        try
        {
            expressions = ReadStringArray(argumentsJson, "expressions");
            frameIndex = ReadOptionalInt(argumentsJson, "frame");
        }
        catch (JsonException)
        {
            return new ToolResult(true, Json.Object(("error", "arguments were not valid JSON")));
        }

        // A missing or empty expressions array is rejected rather than evaluated as nothing.
        if (expressions == null || expressions.Count == 0)
        {
            return new ToolResult(true, Json.Object(("error", "pass at least one expression to evaluate.")));
        }

        // The limit on expressions per request is MaxSymbolsReported; a longer list is refused
        // outright, not cut down.
        if (expressions.Count > MaxSymbolsReported)
        {
            return new ToolResult(true, Json.Object(("error",
                $"{expressions.Count} expressions is more than the {MaxSymbolsReported} this tool takes at once; send the most useful ones.")));
        }

        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

        // Break mode is checked only after the thread switch, because it reads _dte.
        if (!VsDebugState.IsInBreakMode(_dte))
        {
            return new ToolResult(true, Json.Object(("error",
                "The debugger is not stopped, so there is nothing to evaluate. Set a breakpoint with set_breakpoint and ask the user to run.")));
        }

        IReadOnlyList<Ad7Evaluator.Frame> frames;
        try
        {
            frames = Ad7Evaluator.Frames();
        }
        catch (Exception ex)
        {
            return new ToolResult(true, Json.Object(("error", "could not read the call stack: " + ex.Message)));
        }

        if (frames.Count == 0)
        {
            return new ToolResult(true, Json.Object(("error",
                "The debugger is stopped but no stack frame could be read. If the session was already stopped when this window opened, continue and stop again.")));
        }

        // Frames are numbered from 1, innermost first, and the default is 1; asking for frame 3 on
        // a two-frame stack is an error.
        int wanted = frameIndex ?? 1;
        if (wanted < 1 || wanted > frames.Count)
        {
            return new ToolResult(true, Json.Object(("error",
                $"frame {wanted} does not exist; the stack has {frames.Count} frame(s), numbered from 1 (innermost).")));
        }

        // Converts the 1-based frame number to the list index.
        Ad7Evaluator.Frame frame = frames[wanted - 1];

        var sw = Stopwatch.StartNew();
        IReadOnlyList<DebugEvaluation> values;
        int cutBy;
        try
        {
            // Evaluate may hand back fewer values than expressions; the number it reports through
            // cutBy is sent as skipped, and only when above zero.
            values = Ad7Evaluator.Evaluate(frame, expressions, allowSideEffects, out cutBy);
        }
        catch (Exception ex)
        {
            return new ToolResult(true, Json.Object(("error", "the evaluation failed: " + ex.Message)));
        }
        sw.Stop();

        // Timing goes to the diagnostic log, not to the tool output.
        try
        {
            // A logging failure is swallowed so it can never turn a successful evaluation into an
            // error.
            DiagnosticLog.AppendLine(
                Path.Combine(ToolErrorLog.Directory, "debug-eval.log"),
                $"[debug-eval] {sw.ElapsedMilliseconds} ms, {expressions.Count} expression(s), " +
                $"frame {frame.Index}/{frames.Count}, sideEffects={allowSideEffects}, " +
                $"evaluated={values.Count}, skipped={cutBy}");
        }
        catch (Exception)
        {
        }

        // refused counts every value that is not a plain Value, including unavailable ones, and
        // feeds the summary.
        int refused = 0;
        var expressionsOut = new List<object>();
        foreach (DebugEvaluation e in values)
        {
            if (e.Kind != DebugValueKind.Value)
            {
                refused++;
            }

            // Any kind other than Value or Refused is reported as "unavailable"; when code may not
            // run, a Refused value is pointed at execute_expression even if MayNeedCode is false.
            expressionsOut.Add(new
            {
                expression = e.Expression,
                kind = e.Kind switch { DebugValueKind.Value => "value", DebugValueKind.Refused => "refused", _ => "unavailable" },
                type = e.Type,
                value = e.Value,
                message = e.Message,
                isExpandable = e.IsExpandable ? (bool?)true : null,
                // Names the tool that may run code, when this value needed code
                // to run and that was not allowed.
                callsUnsupported = allowSideEffects ||
                    (e.Kind != DebugValueKind.Refused && !e.MayNeedCode &&
                     !e.Children.Any(c => c.ValueUnavailable == "needsCode"))
                    ? null : "execute_expression",
                children = e.Children.Count == 0 ? null : e.Children.Select(c => new
                {
                    name = c.Name,
                    type = c.Type,
                    value = c.Value,
                    isExpandable = c.IsExpandable ? (bool?)true : null,
                    isProperty = c.IsProperty ? (bool?)true : null,
                    valueUnavailable = c.ValueUnavailable,
                    message = c.Message,
                }).ToArray(),
                omitted = e.Omitted is { } o
                    ? new
                    {
                        count = o.Count,
                        reason = DebugOmission.WireName(o.Reason),
                        countIsFloor = o.CountIsFloor ? (bool?)true : null,
                        names = o.Names,
                    }
                    : null,
            });
        }

        // The whole stack is returned alongside the chosen frame, with non-positive line numbers
        // sent as null.
        var doc = new
        {
            tool = "debugEvaluation",
            requestId = NewRequestId(),
            summary = SummariseEvaluation(values.Count, refused, frame, allowSideEffects),
            frame = new { index = frame.Index, method = frame.Method, file = frame.File, line = frame.Line > 0 ? frame.Line : (int?)null },
            session = new
            {
                description = VsDebugState.DescribeStop(_dte, frame.File, frame.Line, _conversationId),
                thread = VsDebugState.ThreadName(_dte),
                processId = TryProcessId(),
                stopCount = Ad7DebugEvents.StopCount,
            },
            stack = frames.Select(f => new
            {
                index = f.Index,
                method = f.Method,
                file = f.File,
                line = f.Line > 0 ? (int?)f.Line : null,
            }).ToArray(),
            callsAllowed = allowSideEffects,
            skipped = cutBy > 0 ? cutBy : (int?)null,
            expressions = expressionsOut,
        };

        return new ToolResult(false, JsonSerializer.Serialize(doc, JsonOptions));
    }

    // Evaluation is only served with the process stopped, but a session can go
    // away between the check above and this read — reported as unknown rather
    // than as a failed evaluation.
    private int? TryProcessId()
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(TryProcessId));
        try
        {
            // Any missing link in the chain yields null instead of throwing.
            return _dte?.Debugger?.CurrentProcess?.ProcessID;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the one-line summary; for example, 3 expressions with 1 refused and no side effects
    /// reads "Evaluated 2 of" followed by Plural(3, "expression"), the location and "(nothing was
    /// allowed to run)."
    /// </summary>
    private static string SummariseEvaluation(int total, int refused, Ad7Evaluator.Frame frame, bool allowSideEffects)
    {
        // Frames without source are named by their number, not by file and line.
        string where = frame.HasSource
            ? $" in {Path.GetFileName(frame.File)}:{frame.Line}"
            : $" in frame {frame.Index}";

        if (refused == 0)
        {
            return "Evaluated " + Plural(total, "expression") + where + ".";
        }

        string calls = allowSideEffects ? string.Empty : " (nothing was allowed to run)";
        // When every expression was refused, the wording changes to say that none could be read.
        return refused == total
            ? "None of the " + Plural(total, "expression") + " could be read" + where + calls + "."
            : $"Evaluated {total - refused} of {Plural(total, "expression")}{where}{calls}.";
    }

    // Reads everything the program has written to the Debug output pane, live on
    // each call.
    private DebugPaneRead ReadDebugPane()
    {
        // Callers must already be on the main thread; this call throws otherwise.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(ReadDebugPane));

        OutputWindow? window;
        try
        {
            window = _dte?.ToolWindows?.OutputWindow;
        }
        catch (Exception ex)
        {
            // Each stage that can fail maps to its own DebugPaneRead factory, so the caller's
            // message reflects where reading stopped.
            return DebugPaneRead.NoOutputWindow(ex.Message);
        }

        if (window == null)
        {
            return DebugPaneRead.NoOutputWindow(null);
        }

        OutputWindowPane? pane;
        try
        {
            var panes = window.OutputWindowPanes;
            if (panes == null)
            {
                return DebugPaneRead.NoOutputWindow(null);
            }

            // The Debug pane is found by its well-known Guid rather than by its display name.
            pane = FindPane(panes, VSConstants.OutputWindowPaneGuid.DebugPane_guid);
        }
        catch (Exception ex)
        {
            return DebugPaneRead.SearchFailed(ex.Message);
        }

        if (pane == null)
        {
            return DebugPaneRead.NoDebugPane();
        }

        try
        {
            var document = pane.TextDocument;
            // Reads from the start point to the end point, which is the whole pane; a null
            // anywhere in the chain is passed to Read as empty text.
            string? raw = document?.StartPoint?.CreateEditPoint()?.GetText(document.EndPoint);
            // Normalised here, once, so everything downstream counts and splits
            // lines the same way — a CRLF pane would otherwise cost a stray
            // carriage return at the end of every line.
            return DebugPaneRead.Read(raw == null ? string.Empty : raw.Replace("\r\n", "\n"));
        }
        catch (Exception ex)
        {
            return DebugPaneRead.Unreadable(ex.Message);
        }
    }

    // Visits the panes in order and compares their parsed Guids. Needs the main
    // thread, which every caller arranges.
    private static OutputWindowPane? FindPane(OutputWindowPanes panes, Guid paneGuid)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(FindPane));

        // A pane whose Guid throws or does not parse is skipped rather than ending the search, and
        // the first match is returned.
        foreach (OutputWindowPane candidate in panes)
        {
            Guid parsed;
            try
            {
                if (!Guid.TryParse(candidate.Guid, out parsed))
                {
                    continue;
                }
            }
            catch (Exception)
            {
                continue;
            }

            if (parsed == paneGuid)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Creates a breakpoint from spec and tags it; returns null on success, or a message saying why
    /// nothing was left on the line.
    /// </summary>
    private string? PlaceBreakpoint(BreakpointSpec spec, string tag)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(PlaceBreakpoint));

        // Column 1 targets the start of the line. A null HitCount means no hit-count rule;
        // otherwise the type is Equal, so a HitCount of 5 breaks on the fifth hit.
        var collection = _dte.Debugger.Breakpoints.Add(
            Function: string.Empty,
            File: spec.File,
            Line: spec.Line,
            Column: 1,
            Condition: spec.Condition ?? string.Empty,
            ConditionType: dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue,
            Language: string.Empty,
            Data: string.Empty,
            DataCount: 1,
            Address: string.Empty,
            HitCount: spec.HitCount.GetValueOrDefault(),
            HitCountType: spec.HitCount == null
                ? dbgHitCountType.dbgHitCountTypeNone
                : dbgHitCountType.dbgHitCountTypeEqual);

        // The result is copied into a list so it can be walked twice, once to apply markers and
        // again to roll back.
        var added = new List<EnvDTE.Breakpoint>();
        if (collection != null)
        {
            foreach (EnvDTE.Breakpoint bp in collection)
            {
                added.Add(bp);
            }
        }

        // Add can succeed yet create nothing, for example on a line the debugger cannot bind.
        if (added.Count == 0)
        {
            return "Visual Studio accepted the request but created no breakpoint — check the line is an " +
                   "executable statement in a file that is part of the build.";
        }

        foreach (EnvDTE.Breakpoint bp in added)
        {
            string? refusal = ApplyOurMarkers(bp, tag, spec.PrintMessage);
            if (refusal == null)
            {
                continue;
            }

            // Rollback deletes every breakpoint this call created, including ones already tagged
            // and the one that failed; delete errors are ignored so the rollback carries on.
            foreach (EnvDTE.Breakpoint earlier in added)
            {
                try
                {
                    earlier.Delete();
                }
                catch (Exception)
                {
                }
            }

            return refusal;
        }

        return null;
    }

    // Reported rather than swallowed, and the caller removes a breakpoint that
    // could not be made a tracepoint, so it is never left behind as a stop.
    // Mutating setters need the UI thread like everything else here.
    private static string? ApplyOurMarkers(EnvDTE.Breakpoint bp, string tag, string? printMessage)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(ApplyOurMarkers));

        // A non-empty print message makes this a tracepoint rather than a stop.
        bool tracepoint = !string.IsNullOrEmpty(printMessage);
        // Without Breakpoint2, a plain breakpoint is kept even though no Tag can be set on it, but
        // a tracepoint request is refused.
        if (bp is not Breakpoint2 b2)
        {
            return tracepoint
                ? "Visual Studio created the breakpoint but did not offer the interface that makes it a tracepoint, " +
                  "so it was removed rather than left as a stop. Nothing is set on this line."
                : null;
        }

        try
        {
            b2.Tag = tag;
        }
        catch (Exception)
        {
            // The breakpoint still works without its Tag.
        }

        if (!tracepoint)
        {
            return null;
        }

        try
        {
            // The message is set before BreakWhenHit is turned off; if either step throws, the
            // caller deletes the breakpoint, so a half-made tracepoint never remains as a stop.
            b2.Message = printMessage;
            b2.BreakWhenHit = false;
            return null;
        }
        catch (Exception ex)
        {
            return "Visual Studio created the breakpoint but refused to make it a tracepoint (" + ex.Message +
                   "), so it was removed rather than left as a stop. Nothing is set on this line.";
        }
    }
}
