using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GalviVo.Core;
using GalviVo.Core.Ide;
using GalviVo.Ipc;
using GalviVo.UI.Mvvm;

namespace GalviVo.UI.ViewModels
{
    /// <summary>
    /// Backs the transcript view.
    /// </summary>
    public sealed partial class ChatViewModel : ObservableObject, ILifetimeHost, IDeliveryHost
    {
        private static readonly TimeSpan OutOfTurnPendingWindow = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan OutOfTurnAfterTextWindow = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan BackendListCacheLife = TimeSpan.FromSeconds(60);

        private void Apply(AgentEventDto ev, bool beforeFirstPrompt = false)
        {
            switch (ev.Type)
            {
                case "text":
                    AppendAssistant(MessageRole.Assistant, ev.Text);
                    break;

                case "thinking":
                    AppendAssistant(MessageRole.Thinking, ev.Text);
                    break;

                case "toolStart":
                {
                    ToolItemViewModel parentTool = null;
                    // A child row nests only when its parent is already known. An unknown parent
                    // id falls through to a top-level row, as if no parent were given.
                    bool hasParent = ev.ParentToolCallId != null && _toolsById.TryGetValue(ev.ParentToolCallId, out parentTool);
                    if (!hasParent)
                    {
                        // Only a top-level row ends the current streamed bubble. A nested tool
                        // sits inside its parent's row, so the reply around it keeps streaming
                        // into the same bubble.
                        SetStreaming(null);
                    }

                    string cleanTitle = CollapseTitle(ev.Title ?? "Tool");
                    // Shell facts keep the backend title. Any other tool takes the display
                    // mapper's name when it gives one, and otherwise falls back to the collapsed
                    // title.
                    bool hasShellFact = IsShellFact(ev.Kind, ev.RawInputJson);
                    string mcpTitle = hasShellFact ? null : McpDisplayNameFor(ev.ToolName);
                    // A missing call id gets a fresh id so the row can still be built. It is never
                    // registered, so later updates, output or completion events cannot reach it.
                    var tool = new ToolItemViewModel(ev.ToolCallId ?? Guid.NewGuid().ToString(), mcpTitle ?? cleanTitle, ev.Kind);
                    tool.BackendTitle = cleanTitle;
                    tool.HasShellFact = hasShellFact;
                    // RawToolName is set only when the mapper supplied the title. Updates use a
                    // null value to mean the title came from the backend.
                    tool.RawToolName = mcpTitle == null ? null : ev.ToolName.Trim();
                    tool.InputDetail = FormatToolInput(ev.RawInputJson, ev.ToolName);
                    tool.Description = IntentBeside(tool.Title, ExtractToolIntent(ev.RawInputJson, ev.ToolName));
                    tool.IsSubagentLaunch = ev.IsSubagentLaunch.GetValueOrDefault();
                    // Rows produced before the first prompt are marked as session setup.
                    tool.IsSessionSetup = beforeFirstPrompt;
                    if (ev.ToolCallId != null)
                    {
                        _toolsById[ev.ToolCallId] = tool;
                        // Only ids in _turnToolIds can receive an attached diff from an edit
                        // event. The set is cleared at turnDone, so a tool id from an earlier turn
                        // yields its own edit row.
                        _turnToolIds.Add(ev.ToolCallId);
                    }
                    // Read targets are attached only after InputDetail and Kind are set, because
                    // TryAttachReadTarget checks Kind.
                    TryAttachReadTarget(tool, ev.RawInputJson);

                    if (hasParent)
                    {
                        parentTool.AddChild(tool);
                    }
                    else
                    {
                        Items.Add(tool);
                    }
                    break;
                }

                case "toolUpdate":
                {
                    if (ev.ToolCallId != null && _toolsById.TryGetValue(ev.ToolCallId, out var tool))
                    {
                        if (!string.IsNullOrEmpty(ev.Title))
                        {
                            tool.BackendTitle = CollapseTitle(ev.Title);
                        }
                        if (IsShellFact(ev.Kind, ev.RawInputJson))
                        {
                            tool.HasShellFact = true;
                        }
                        // An update can switch a Shell row back to the mapper's name only while it
                        // carries no shell fact. HasShellFact only ever goes from false to true
                        // here.
                        string mcpTitle = tool.HasShellFact ? null : McpDisplayNameFor(ev.ToolName);
                        if (mcpTitle != null)
                        {
                            tool.Title = mcpTitle;
                            tool.RawToolName = ev.ToolName.Trim();
                        }
                        else if (tool.HasShellFact || (tool.RawToolName == null && !string.IsNullOrEmpty(ev.Title)))
                        {
                            // Current backend title wins over a stale Shell title,
                            // and a later non-Shell call reverts the same way.
                            if (!string.IsNullOrEmpty(tool.BackendTitle))
                            {
                                tool.Title = tool.BackendTitle;
                            }
                            tool.RawToolName = null;
                        }
                        // Empty fields in an update leave the earlier values unchanged, because
                        // updates are partial.
                        if (!string.IsNullOrEmpty(ev.Kind))
                        {
                            tool.Kind = ev.Kind;
                        }
                        string inputDetail = FormatToolInput(ev.RawInputJson, ev.ToolName);
                        if (inputDetail != null)
                        {
                            tool.InputDetail = inputDetail;
                        }
                        string intent = ExtractToolIntent(ev.RawInputJson, ev.ToolName);
                        if (intent != null)
                        {
                            tool.Description = IntentBeside(tool.Title, intent);
                        }
                        if (ev.IsSubagentLaunch.GetValueOrDefault())
                        {
                            tool.IsSubagentLaunch = true;
                        }
                        // Runs again on every update, because arguments can arrive later than
                        // toolStart. Kind may have just changed to "read", which
                        // TryAttachReadTarget needs.
                        TryAttachReadTarget(tool, ev.RawInputJson);
                    }
                    break;
                }

                case "toolProgress":
                    if (ev.ToolCallId != null && _toolsById.TryGetValue(ev.ToolCallId, out var progressTool)
                        && !progressTool.HasLiveOutput) // a live console supersedes the one-line status
                    {
                        progressTool.OutputDetail = ev.Message;
                    }
                    break;

                case "toolOutput":
                    if (ev.ToolCallId != null && ev.Text != null && _toolsById.TryGetValue(ev.ToolCallId, out var liveTool))
                    {
                        liveTool.AppendLiveOutput(ev.Text);
                    }
                    break;

                case "toolDone":
                {
                    if (ev.ToolCallId != null && _toolsById.TryGetValue(ev.ToolCallId, out var tool))
                    {
                        // A background launch takes priority over Success. A launched tool reports
                        // neither success nor failure.
                        tool.Status = ev.LaunchedInBackground.GetValueOrDefault() ? ToolStatus.Launched : (ev.Success.GetValueOrDefault() ? ToolStatus.Succeeded : ToolStatus.Failed);
                        // The Contains check keeps a repeated toolDone from counting the same
                        // launch twice.
                        if (tool.Status == ToolStatus.Launched && !_launchedRows.Contains(tool))
                        {
                            _launchedRows.Add(tool);
                            _outstandingLaunches++;
                        }
                        if (!IsTestRunPayload(ev.Message)) // results are decluttered to a one-line summary below
                        {
                            // Only overwrite when this completion carries content: an empty one (the
                            // host failed to read the output before finishing) must not replace a
                            // live console's accumulated batches.
                            if (ev.Message != null || !tool.HasLiveOutput)
                            {
                                tool.OutputDetail = ev.Message;
                            }
                        }
                        tool.ErrorDetail = ev.ErrorText;
                        tool.Permission = DtoMapping.ToOutcome(ev.Permission);
                        tool.PermissionSettled = true; // normal (server) delivery — banner/dialog pending finishes
                    }
                    // Edits are keyed as "toolCallId|path", so this prefix match settles every
                    // file edit made by this call. With ids "a" and "ab", the prefix "a|" cannot
                    // match "ab|x".
                    if (ev.ToolCallId != null)
                    {
                        string prefix = ev.ToolCallId + "|";
                        foreach (var kv in _editsByKey)
                        {
                            if (!kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                            {
                                continue;
                            }
                            // Edit rows only ever get Succeeded or Failed. A background launch
                            // does not mark its edits as Launched.
                            kv.Value.Status = ev.Success.GetValueOrDefault() ? ToolStatus.Succeeded : ToolStatus.Failed;
                            if (!IsTestRunPayload(ev.Message)) // only declutter a test-run RESULT payload; other edit rows keep their text
                            {
                                kv.Value.OutputDetail = ev.Message;
                            }
                            kv.Value.ErrorDetail = ev.ErrorText;
                            kv.Value.Permission = DtoMapping.ToOutcome(ev.Permission);
                            kv.Value.PermissionSettled = true;
                        }
                    }
                    // A run_tests or breakpoints result on the tool's own completion event
                    // gets its card.
                    TryAddTestRunCard(ev);
                    TryAddBreakpointCard(ev);
                    break;
                }

                case "edit":
                {
                    // Proposed edits arrive (and re-arrive, as more text streams in) while the
                    // parent tool call is still in flight — keep any nested card under the tool
                    // row (no blank bubble beside it).
                    ToolItemViewModel editParent = null;
                    bool hasParent = ev.ParentToolCallId != null && _toolsById.TryGetValue(ev.ParentToolCallId, out editParent);
                    if (!hasParent)
                    {
                        SetStreaming(null);
                    }
                    if (_writes != null)
                    {
                        // The file is marked as written on every edit event, including re-sends
                        // that only update an existing row.
                        string editPath = ev.Path;
                        if (editPath != null && editPath.Length > 0)
                        {
                            _writes.NoteFileWritten(WorkspacePath.Absolute(editPath, AgentPathRoot)); // host-side state: fresh disk content beats the stale backup
                        }
                    }
                    // Without a call id there is no key. Such an edit always adds a new row and
                    // cannot be updated later.
                    string editKey = ev.ToolCallId == null ? null : ev.ToolCallId + "|" + (ev.Path ?? string.Empty);
                    if (editKey != null && _editsByKey.TryGetValue(editKey, out var existing))
                    {
                        // A re-sent edit with the same call and path updates its row in place. It
                        // does not reapply the remembered permission or register the row again.
                        existing.Update(ev.OldText ?? string.Empty, ev.NewText ?? string.Empty, ev.EditLine, ev.EditIntent, ev.EditOperation);
                        break;
                    }
                    // The event still names the tool that produced it: attach the diff to that
                    // tool's row when this turn started it.
                    if (ev.ToolCallId != null && _turnToolIds.Contains(ev.ToolCallId) && _toolsById.TryGetValue(ev.ToolCallId, out var providerTool))
                    {
                        // When the tool row does not take the diff, a separate edit row is built
                        // below. Taking the diff skips _editsByKey, so a later re-send for the
                        // same key attaches again rather than updating.
                        if (providerTool.TryAttachDiff(ev.Path ?? "(unknown)", ev.OldText ?? string.Empty, ev.NewText ?? string.Empty, _openDiff, ev.EditLine, _openFileAtDiff, _openFile, AgentPathRoot))
                        {
                            break;
                        }
                    }
                    var item = new EditItemViewModel(ev.Path ?? "(unknown)", ev.OldText ?? string.Empty, ev.NewText ?? string.Empty, _openDiff, AgentPathRoot, _openFile, ev.EditLine, ev.EditIntent, ev.EditOperation, _openFileAtDiff);
                    // The permission may have been settled before this edit row existed, so the
                    // remembered outcome is applied now.
                    if (ev.ToolCallId != null && _permissionOutcomes.TryGetValue(ev.ToolCallId, out var rememberedPermission))
                    {
                        item.Permission = rememberedPermission;
                        item.PermissionSettled = true;
                    }
                    if (editKey != null)
                    {
                        _editsByKey[editKey] = item;
                    }
                    if (hasParent)
                    {
                        editParent.AddChild(item);
                    }
                    else
                    {
                        Items.Add(item);
                    }
                    break;
                }

                case "plan":
                    // A tasklist is not an assistant bubble (flushes the run), and supplants
                    // whatever plain-text plan the turn may have streamed before it.
                    SetStreaming(null);
                    UpsertPlan(ev);
                    break;

                case "subagents":
                    SetStreaming(null);
                    UpsertCrew(ev);
                    break;

                case "subagentResult":
                {
                    // Only while a crew card is on screen for this conversation: a late block
                    // event arriving after the section finished (or before its first snapshot)
                    // has no card to update anyway.
                    if (ev.SubagentSessionId != null && _crew != null)
                    {
                        // Results for unknown session ids are passed to the crew card as they are.
                        // This code does not filter them.
                        _crew.SetResult(ev.SubagentSessionId, ev.Text);
                    }
                    break;
                }

                case "mcpServerConnected":
                    if (!string.IsNullOrEmpty(ev.Title))
                    {
                        Items.Add(new NoticeItemViewModel($"MCP server '{ev.Title}' connected — its tools are available to the agent.", NoticeKind.Info) { IsSessionSetup = beforeFirstPrompt });
                    }
                    break;

                case "mcpRoster":
                    if (ev.McpRoster is McpRosterDto roster)
                    {
                        ApplyMcpRoster(roster);
                    }
                    break;

                case "mcpBridge":
                    if (ev.McpBridge is McpBridgeDto bridge)
                    {
                        ApplyMcpBridge(bridge);
                    }
                    break;

                case "error":
                    // An error always ends the streamed bubble. A notice does not, so a notice can
                    // sit between deltas of the same bubble.
                    SetStreaming(null);
                    Items.Add(new NoticeItemViewModel(ev.Message ?? "Unknown error", NoticeKind.Error, ev.Details));
                    break;

                case "notice":
                    Items.Add(new NoticeItemViewModel(ev.Message ?? string.Empty, NoticeKindFor(ev.NoticeLevel), ev.Details));
                    break;

                case "backgroundTaskReturned":
                    NoteBackgroundTaskReturned();
                    break;

                case "usage":
                    if (ev.Usage == null)
                    {
                        break;
                    }
                    // MergeUsage decides how the previous and new figures combine. A usage event
                    // with no payload keeps the current value.
                    Usage = MergeUsage(Usage, ev.Usage);
                    break;

                case "turnDone":
                {
                    SetStreaming(null);
                    // Rows still open are settled using the stop reason. The count returned is
                    // only for rows that had launched background work.
                    int backgroundRows = SettleOpenToolRows(ev.StopReason);
                    if (backgroundRows > 0)
                    {
                        Items.Add(new NoticeItemViewModel($"Stopped. {backgroundRows} background " + (backgroundRows == 1 ? "task had" : "tasks had") + " been launched and will not report back — no completion is sent for a stopped turn's tasks, so neither this window nor the agent will receive their results. The work itself may still be running.", NoticeKind.Info));
                    }
                    // The result event's cumulative figure wins when it carries one; otherwise
                    // keep the context watermark the turn's last API call left (same merge rule).
                    if (ev.Usage != null)
                    {
                        Usage = MergeUsage(Usage, ev.Usage);
                    }
                    // Per-turn state is cleared after the notice and usage are handled. The next
                    // turn then starts fresh edit keys, attachable tool ids and crew card.
                    // _toolsById stays, so late events from earlier tools still reach their rows.
                    _editsByKey.Clear();
                    _turnToolIds.Clear();
                    _crew = null;
                    break;
                }
            }

            // A replayed/background tool can resolve its permission dialog while the current
            // approval banner is still visible. Do not let an older highlight hide a newly
            // pending request.
            if (_pendingPermission != null && _highlightedItem == null)
            {
                // This runs after every event type, not just permission events.
                UpdatePermissionHighlight();
            }
        }

        /// <summary>Creates the conversation's structured plan, or updates it in place. A
        /// new plan — or a new plan title — appends a new transcript row; item
        /// status and order updates stay in the same place.</summary>
        private void UpsertPlan(AgentEventDto ev)
        {
            // A null item list is treated like an empty one and clears the plan.
            var tasks = (ev.PlanItems ?? new List<PlanItemDto>())
                .Select(t => new PlanTaskViewModel(t.Id, t.Description, ParsePlanStatus(t.Status)))
                .ToList();
            if (tasks.Count == 0)
            {
                // An empty snapshot means the backend cleared the plan — settle any open
                // plan item rather than leaving it stuck In Progress.
                _plan?.CompleteAll();
                RaisePlanChanged();
                return;
            }
            // An empty or missing title never starts a new plan. It updates the current plan
            // instead.
            if (_plan == null || (!string.IsNullOrEmpty(ev.Title) && !string.Equals(ev.Title, _plan.Title, StringComparison.Ordinal)))
            {
                _plan = new PlanItemViewModel(ev.Title, tasks);
                Items.Add(_plan);
                _planBarDismissed = false; // a new plan earns its bar back
            }
            else
            {
                int priorTaskCount = _plan.Tasks.Count;
                _plan.Update(ev.Title, tasks);
                // Only a change in task count brings a dismissed bar back. Status changes alone
                // leave it hidden.
                if (_plan.Tasks.Count != priorTaskCount)
                {
                    _planBarDismissed = false; // new tasks merged into the plan — back it comes
                }
            }
            RaisePlanChanged();
        }


        /// <summary>The conversation's current plan, which the pinned bar tracks.
        /// Closing the bar keeps tasks tracked; it only hides the bar.</summary>
        public PlanItemViewModel ActivePlan
        {
            get
            {
                return _plan;
            }
        }

        /// <summary>Whether the pinned bar shows: there is an active plan and the user hasn't
        /// closed the bar. Closing hides it until new progress lands (see
        /// <see cref="UpsertPlan"/>); a finished plan hides it regardless.</summary>
        public bool IsPlanBarVisible
        {
            get
            {
                // A plan with every task complete hides the bar, even if the user never dismissed
                // it.
                return !_planBarDismissed && _plan is { } && !_plan.IsComplete;
            }
        }

        /// <summary>The command for the bar's close button. The tasks stay tracked headlessly;
        /// the hide clears when new progress lands.</summary>
        private void DismissPlanBar()
        {
            _planBarDismissed = true;
            RaisePlanChanged();
        }

        private void RaisePlanChanged()
        {
            OnPropertyChanged(nameof(ActivePlan));
            OnPropertyChanged(nameof(IsPlanBarVisible));
        }

        private static PlanTaskStatus ParsePlanStatus(string status)
        {
            // Unknown or null status text maps to Pending.
            return Enum.TryParse(status, ignoreCase: true, out PlanTaskStatus parsed) ? parsed : PlanTaskStatus.Pending;
        }

        /// <summary>Creates the conversation's crew card on the first subagent snapshot,
        /// then upserts one row per subagent.</summary>
        private void UpsertCrew(AgentEventDto ev)
        {
            // An empty snapshot neither creates the card nor clears it. That differs from plans,
            // where an empty snapshot settles the plan.
            if (ev.Subagents == null || ev.Subagents.Count == 0)
            {
                return;
            }
            if (_crew == null)
            {
                _crew = new CrewItemViewModel();
                Items.Add(_crew);
            }
            foreach (var sub in ev.Subagents)
            {
                _crew.Upsert(sub.SessionId, sub.Name, sub.Description, sub.Status, sub.StatusMessage, sub.Group);
            }
        }


        private static string ExtractToolIntent(string rawInputJson, string toolName = null)
        {
            if (rawInputJson == null || rawInputJson.Length == 0)
            {
                return null;
            }
            try
            {
                // ResolveIntentKey has already checked that the value is a string, so GetString is
                // only called on string kinds.
                using var document = JsonDocument.Parse(rawInputJson);
                if (ResolveIntentKey(document.RootElement, toolName) is { } key
                    && document.RootElement.TryGetProperty(key, out var raw) && raw.GetString() is { } s)
                {
                    // The intent is collapsed first and then cut to MaxIntentChars. A cut value
                    // has trailing spaces trimmed and gains "…".
                    return ClampIntent(s);
                }
            }
            catch
            {
                // Malformed arguments — no intent; the raw text still shows in Input.
            }
            return null;
        }

        /// <summary>Which rawInput keys hold the tool's natural-language intent, in order:
        /// `__tool_use_purpose`, then `description`.</summary>
        private static readonly string[] IntentKeys = new[] { "__tool_use_purpose", "description" };

        /// <summary>Intent keys only trusted for BUILT-IN tools — see `ResolveIntentKey`.
        /// `__tool_use_purpose` is excluded, whereas MCP tools may legitimately take a
        /// `description` argument of their own.</summary>
        private static readonly string[] BuiltInOnlyIntentKeys = new[] { "description" };

        /// <summary>Resolves the intent key actually present in root, honoring
        /// BuiltInOnlyIntentKeys: they're skipped only for a named MCP tool (<paramref name="toolName"/>
        /// non-empty).</summary>
        private static string ResolveIntentKey(JsonElement root, string toolName)
        {
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            bool isMcpTool = !string.IsNullOrEmpty(toolName);
            foreach (string key in IntentKeys)
            {
                // With a tool name present, "description" is skipped, so only "__tool_use_purpose"
                // counts. Without a name, both keys are tried in order.
                if (isMcpTool && Array.IndexOf(BuiltInOnlyIntentKeys, key) >= 0)
                {
                    continue; // never surfaced for MCP tools
                }
                if (!root.TryGetProperty(key, out var raw) || raw.ValueKind != JsonValueKind.String)
                {
                    continue;
                }
                string value = raw.GetString();
                // A blank value does not stop the search. The next key is tried.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return key;
                }
            }
            return null;
        }

        private static string ClampIntent(string intent)
        {
            string text = CollapseTitle(intent);
            return text.Length > MaxIntentChars ? text.Substring(0, MaxIntentChars).TrimEnd() + "…" : text;
        }

        /// <summary>An intent worth showing beside a title — dropped when it's the same
        /// string, to the character, as the title displayed over it: an identical sublabel
        /// is noise.</summary>
        private static string IntentBeside(string title, string intent)
        {
            return intent == null || string.Equals(intent, title, StringComparison.Ordinal) ? null : intent;
        }

        /// <summary>Lifts the tool's target paths into real hyperlinks — only read-shaped
        /// tools, where the path argument IS the subject. Relative paths are anchored at the
        /// agent's root so every downstream consumer sees one absolute identity.</summary>
        private void TryAttachReadTarget(ToolItemViewModel tool, string rawInputJson)
        {
            var targets = ExtractReadTargets(rawInputJson);
            if (targets.Count == 0)
            {
                return;
            }
            // Targets are parsed before the Kind check, so parsing runs even for tools that are
            // not read tools.
            if (!string.Equals(tool.Kind, "read", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            for (int i = 0; i < targets.Count; i++)
            {
                string path = targets[i].Path;
                try
                {
                    // Relative paths stay relative when AgentPathRoot is empty or null.
                    if (!Path.IsPathRooted(path) && AgentPathRoot is { Length: > 0 })
                    {
                        // Path.Combine throws on invalid path characters in this framework. The
                        // catch keeps the path as given.
                        targets[i] = (Path.Combine(AgentPathRoot, path), targets[i].Line);
                    }
                }
                catch { /* malformed path segment — keep it as given */ }
            }
            tool.AttachFileTargets(targets, _openFile, AgentPathRoot);
        }

        private static List<(string Path, int Line)> ExtractReadTargets(string rawInputJson)
        {
            var targets = new List<(string, int)>();
            if (rawInputJson == null || rawInputJson.Length == 0)
            {
                return targets;
            }
            try
            {
                using var document = JsonDocument.Parse(rawInputJson);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return targets;
                }
                // offset, else start_line, anchors the link.
                int startLine = ReadPositiveInt(document.RootElement, "offset");
                // Zero means absent, negative or non-numeric. 0 is also stored for operations
                // targets, where it means no line anchor.
                if (startLine == 0)
                {
                    startLine = ReadPositiveInt(document.RootElement, "start_line");
                }
                // Only the first non-blank singular key is used. "file_path" wins over "path", and
                // both end the search.
                foreach (string key in new[] { "file_path", "path" })
                {
                    if (document.RootElement.TryGetProperty(key, out var property)
                        && property.ValueKind == JsonValueKind.String)
                    {
                        string value = property.GetString();
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            targets.Add((value, startLine));
                            return targets;
                        }
                    }
                }
                // A multi-file read names its files under a `paths` array. The singular keys
                // above win when present.
                if (document.RootElement.TryGetProperty("paths", out var paths) && paths.ValueKind == JsonValueKind.Array)
                {
                    foreach (var entry in paths.EnumerateArray())
                    {
                        if (entry.ValueKind == JsonValueKind.String && entry.GetString() is { } plural && !string.IsNullOrWhiteSpace(plural))
                        {
                            targets.Add((plural, startLine));
                        }
                    }
                    // A `paths` array with no usable strings falls through to `operations`.
                    if (targets.Count > 0)
                    {
                        return targets;
                    }
                }
                if (document.RootElement.TryGetProperty("operations", out var operations)
                    && operations.ValueKind == JsonValueKind.Array)
                {
                    // Patch-style tools declare their target files in an `operations` array;
                    // fan out over the ops.
                    foreach (var entry in operations.EnumerateArray())
                    {
                        if (entry.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }
                        // Directory-mode ops carry no file to open.
                        if (entry.TryGetProperty("mode", out var mode)
                            && mode.ValueKind == JsonValueKind.String
                            && string.Equals(mode.GetString(), "Directory", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if (entry.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String && p.GetString() is { } op && !string.IsNullOrWhiteSpace(op))
                        {
                            // Operation targets carry no line anchor, even when offset or
                            // start_line is present.
                            targets.Add((op, 0));
                        }
                    }
                }
            }
            catch
            {
                // Malformed arguments — the raw text still shows in Input.
            }
            return targets;
        }

        private static int ReadPositiveInt(JsonElement obj, string key)
        {
            return obj.TryGetProperty(key, out var prop) && prop.ValueKind == JsonValueKind.Number
                   && prop.TryGetInt32(out int n) && n > 0 ? n : 0;
        }

        /// <summary>A run_tests result payload, as recognized by
        /// <see cref="StructuredToolResult"/>.</summary>
        private static bool IsTestRunPayload(string message)
        {
            return StructuredToolResult.IsTestRun(message);
        }

        /// <summary>Whether the conversation's own thread authored this delivery — the one signal
        /// the host reports, since subagent threads produce the same kinds of events.</summary>
        private static bool IsHostsOwnDelivery(AgentEventDto ev)
        {
            // A missing HostAuthored value counts as not the host's own delivery.
            return ev.HostAuthored == true;
        }

        /// <summary>Adds an inline results card when this toolDone carries a run_tests result
        /// produced BY THIS conversation; the tool row is decluttered to a one-line summary
        /// either way.</summary>
        private void TryAddTestRunCard(AgentEventDto ev)
        {
            string payload = ev.Message;
            if (!IsTestRunPayload(payload))
            {
                return;
            }
            TestRunResultItemViewModel card;
            string resultsFile;
            try
            {
                card = ParseTestRun(payload, out resultsFile);
            }
            catch
            {
                // When parsing throws, the row falls back to the previous run's summary, or to the
                // generic label.
                DeclutterToolRow(ev.ToolCallId, _lastTestRunSummary ?? "test results");
                return;
            }
            if (card == null)
            {
                return; // sentinel-ed but unparseable — the raw output row stays as the fallback
            }
            // With 12 tests and a summary of "2 failed", this gives "12 tests  —  2 failed". The
            // text is kept for a later run whose payload throws.
            _lastTestRunSummary = $"{card.Total} tests  —  {card.Summary}";
            // The row is decluttered before the authorship check, so subagent runs still collapse
            // their rows without adding a card.
            DeclutterToolRow(ev.ToolCallId, _lastTestRunSummary);
            if (!IsHostsOwnDelivery(ev))
            {
                return;
            }
            // Key: the result file's full path when known (each run writes its own), else the
            // correlation id / payload hash.
            string key = resultsFile ?? ev.ToolCallId ?? payload.GetHashCode().ToString();
            // Card keys are never cleared here, so the same key will not add a second card later
            // in the conversation.
            if (!_testRunCardKeys.Add(key))
            {
                return;
            }
            Items.Add(card);
        }

        /// <summary>Shows the curated breakpoint outcome once and replaces its raw JSON row
        /// with the card's summary.</summary>
        private void TryAddBreakpointCard(AgentEventDto ev)
        {
            string payload = ev.Message;
            if (!StructuredToolResult.IsBreakpoints(payload))
            {
                return;
            }
            BreakpointCardItemViewModel card;
            string requestId;
            try
            {
                card = ParseBreakpoints(payload, out requestId);
            }
            catch
            {
                DeclutterToolRow(ev.ToolCallId, "breakpoints");
                return;
            }
            if (card == null)
            {
                return;
            }
            DeclutterToolRow(ev.ToolCallId, card.Summary);
            if (!IsHostsOwnDelivery(ev))
            {
                return;
            }
            // Key: the request id when known, else the correlation id / payload hash.
            string key = requestId ?? ev.ToolCallId ?? payload.GetHashCode().ToString();
            if (!_breakpointCardKeys.Add(key))
            {
                return;
            }
            Items.Add(card);
        }

        private BreakpointCardItemViewModel ParseBreakpoints(string json, out string requestId)
        {
            int IntIn(JsonElement e, string name)
            {
                return e.TryGetProperty(name, out var p)
                    && p.ValueKind == JsonValueKind.Number
                    && p.TryGetInt32(out int n)
                    ? n
                    : 0;
            }
            bool? BoolIn(JsonElement e, string name)
            {
                return e.TryGetProperty(name, out var p)
                    && (p.ValueKind == JsonValueKind.True || p.ValueKind == JsonValueKind.False)
                    ? p.GetBoolean()
                    : null;
            }
            string Str(JsonElement e, string name)
            {
                return e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            }
            requestId = null;
            using var document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("resultKind", out var kind)
                || kind.ValueKind != JsonValueKind.String || kind.GetString() != "breakpoints")
            {
                return null;
            }
            requestId = Str(root, "requestId");
            // When no action is given, the card treats it as "set".
            string action = Str(root, "action") ?? "set";
            var rows = new List<BreakpointRowViewModel>();
            if (root.TryGetProperty("breakpoints", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    rows.Add(new BreakpointRowViewModel(Str(item, "file"), IntIn(item, "line"), AgentPathRoot, _openFile,
                        Str(item, "condition"), Str(item, "printMessage"), Str(item, "reason"), Str(item, "status"),
                        Str(item, "error"), BoolIn(item, "setByAgent") ?? true, BoolIn(item, "thisConversation")));
                }
            }
            var notes = new List<string>();
            if (root.TryGetProperty("notes", out var notesEl) && notesEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in notesEl.EnumerateArray())
                {
                    string note = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                    if (!string.IsNullOrEmpty(note))
                    {
                        notes.Add(note);
                    }
                }
            }
            int failed = IntIn(root, "failed");
            string summary = Str(root, "summary") ?? "Breakpoints";
            // The card is flagged as failed only when something failed and nothing was set. With
            // failed=1 and set=2 it is not flagged.
            return new BreakpointCardItemViewModel(action, summary, failed > 0 && IntIn(root, "set") == 0, rows, notes);
        }

        /// <summary>Collapses a tool's raw-output row to a one-line summary.</summary>
        private void DeclutterToolRow(string toolCallId, string summary)
        {
            if (toolCallId != null && _toolsById.TryGetValue(toolCallId, out var row))
            {
                row.OutputDetail = summary;
            }
        }

        /// <summary>Builds the card from the wire JSON, or null when it isn't a recognizable
        /// testRun payload. resultsFile is the machine-readable per-result backup path.</summary>
        private TestRunResultItemViewModel ParseTestRun(string json, out string resultsFile)
        {
            resultsFile = null;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("resultKind", out var kind)
                || kind.ValueKind != JsonValueKind.String || kind.GetString() != "testRun")
            {
                return null;
            }
            if (root.TryGetProperty("resultsFile", out var rf) && rf.ValueKind == JsonValueKind.String)
            {
                resultsFile = rf.GetString();
            }
            var failures = new List<TestFailureViewModel>();
            if (root.TryGetProperty("failures", out var fails) && fails.ValueKind == JsonValueKind.Array)
            {
                foreach (var f in fails.EnumerateArray())
                {
                    if (f.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    failures.Add(new TestFailureViewModel(
                        Str(f, "name") ?? "(test)",
                        Str(f, "message"),
                        Str(f, "file"),
                        Int(f, "line"),
                        AgentPathRoot,
                        _openFile,
                        Str(f, "testFile"),
                        Int(f, "testLine")));
                }
            }
            return new TestRunResultItemViewModel(
                Bool(root, "succeeded"), Int(root, "total"), Int(root, "passed"), Int(root, "failed"),
                Int(root, "skipped"), Bool(root, "truncatedFailures"), failures);

            string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // Missing or non-integer numbers become 0, so a card can show 0 totals.
            int Int(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
            // A missing or non-boolean value reads as false.
            bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        }


        private static string FormatToolInput(string rawInputJson, string toolName = null)
        {
            string Truncate(string value)
            {
                // Values longer than MaxInputValueChars are cut and gain "…". A non-object root is
                // cut the same way as raw text.
                return value.Length > MaxInputValueChars ? value.Substring(0, MaxInputValueChars) + "…" : value;
            }
            if (rawInputJson == null || rawInputJson.Length == 0)
            {
                return null;
            }
            try
            {
                using var document = JsonDocument.Parse(rawInputJson);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return Truncate(rawInputJson);
                }
                // The intent is carried by the tool's label, so repeating it as an argument line
                // would be noise. Only the key RESOLVED as the intent (and only when the tool
                // actually passed a non-blank value) is hidden; other keys still show.
                string intentKey = ResolveIntentKey(document.RootElement, toolName);
                var lines = new List<string>();
                foreach (var prop in document.RootElement.EnumerateObject())
                {
                    if (intentKey != null && string.Equals(prop.Name, intentKey, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (string.Equals(prop.Name, "_meta", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string raw = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? string.Empty : prop.Value.GetRawText();
                    // A command is never truncated, so the full shell command stays visible.
                    string value = string.Equals(prop.Name, "command", StringComparison.OrdinalIgnoreCase) ? raw : Truncate(raw);
                    lines.Add(prop.Name + ": " + value);
                }
                // An object whose only keys are hidden returns null rather than an empty string.
                return lines.Count > 0 ? string.Join("\n", lines) : null;
            }
            catch
            {
                return Truncate(rawInputJson);
            }
        }



        /// <summary>Appends a streamed delta to the current bubble, starting a new one when
        /// the role changes.</summary>
        private void AppendAssistant(MessageRole role, string delta)
        {
            if (delta == null || delta.Length == 0)
            {
                return;
            }

            // A new bubble starts on a role change, so thinking and reply text do not share a
            // bubble.
            if (_streamingAssistant == null || _streamingAssistant.Role != role)
            {
                var message = new MessageItemViewModel(role, string.Empty, null);
                Items.Add(message);
                SetStreaming(message);
            }
            // SetStreaming has just assigned this field, so it is not null here.
            _streamingAssistant.Append(delta);
        }

        private void SetStreaming(MessageItemViewModel value)
        {
            _streamingAssistant = value;
            // IsAgentTyping depends on the streamed bubble, so every change to it raises the
            // notification, including clearing it to null.
            OnPropertyChanged(nameof(IsAgentTyping));
        }
    }
}
