using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalviVo.Core;
using GalviVo.Core.Ide;
using GalviVo.Ipc;
using GalviVo.UI.Mvvm;

namespace GalviVo.UI.ViewModels
{
    public sealed partial class ChatViewModel
    {
        /// <summary>Longest argument value a tool row's input shows; a command is never cut.</summary>
        private const int MaxInputValueChars = 400;

        /// <summary>Longest intent shown beside a tool's title.</summary>
        private const int MaxIntentChars = 120;

        private readonly Func<string, string, string, int?, Task> _openDiff;
        private readonly Func<string, int, Task> _openFile;
        private readonly Func<string, string, string, int?, Task> _openFileAtDiff;
        // The one write journal: the files the agent edited, which the build's staleness notes report.
        private readonly FileWriteJournal _writes;

        // For the whole conversation, so late events of an earlier turn's tools still reach their rows.
        private readonly Dictionary<string, ToolItemViewModel> _toolsById = new Dictionary<string, ToolItemViewModel>(StringComparer.Ordinal);
        // Per turn (cleared at turnDone): the tools this turn started, and its edit cards by "toolCallId|path".
        private readonly HashSet<string> _turnToolIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, EditItemViewModel> _editsByKey = new Dictionary<string, EditItemViewModel>(StringComparer.Ordinal);
        private readonly List<ToolItemViewModel> _launchedRows = new List<ToolItemViewModel>();
        // Launched background tasks that have not reported back yet.
        private int _outstandingLaunches;
        private readonly HashSet<string> _testRunCardKeys = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _breakpointCardKeys = new HashSet<string>(StringComparer.Ordinal);
        private string _lastTestRunSummary;
        private MessageItemViewModel _streamingAssistant;
        private PlanItemViewModel _plan;
        private bool _planBarDismissed;
        private CrewItemViewModel _crew;
        private UsageDto _usage;
        private McpRosterDto _mcpRoster;
        private McpBridgeDto _mcpBridge;

        // Written by the permission banner's flow: the outcomes it settled by call id, the call id of
        // the request it shows, and the row lit for it.
        private readonly Dictionary<string, PermissionOutcome> _permissionOutcomes = new Dictionary<string, PermissionOutcome>(StringComparer.Ordinal);
        private string _pendingPermission;
        private ChatItemViewModel _highlightedItem;

        /// <param name="writes">The write journal each edit is noted in; may be null.</param>
        /// <param name="agentPathRoot">The agent's working folder: relative paths are anchored, and shown, against it.</param>
        /// <param name="openDiff">Opens a diff of (path, old text, new text, line).</param>
        /// <param name="openFile">Opens (path, line); line 0 means no line.</param>
        /// <param name="openFileAtDiff">Opens (path, old text, new text, line) at the change.</param>
        public ChatViewModel(
            FileWriteJournal writes,
            string agentPathRoot,
            Func<string, string, string, int?, Task> openDiff,
            Func<string, int, Task> openFile,
            Func<string, string, string, int?, Task> openFileAtDiff)
        {
            _writes = writes;
            AgentPathRoot = agentPathRoot;
            _openDiff = openDiff;
            _openFile = openFile;
            _openFileAtDiff = openFileAtDiff;
            DismissPlanBarCommand = new RelayCommand(DismissPlanBar);
        }

        /// <summary>The transcript's top-level rows, oldest first.</summary>
        public ObservableCollection<ChatItemViewModel> Items { get; } = new ObservableCollection<ChatItemViewModel>();

        public string AgentPathRoot { get; }

        /// <summary>The plan bar's close button.</summary>
        public RelayCommand DismissPlanBarCommand { get; }

        /// <summary>Whether a reply or thinking bubble is streaming.</summary>
        public bool IsAgentTyping => _streamingAssistant != null;

        /// <summary>The latest usage figures, merged over the conversation.</summary>
        public UsageDto Usage { get => _usage; private set => SetProperty(ref _usage, value); }

        public McpRosterDto McpRoster { get => _mcpRoster; private set => SetProperty(ref _mcpRoster, value); }

        /// <summary>The IDE's own MCP bridge: whether the agent reaches GalviVo's tools.</summary>
        public McpBridgeDto McpBridge { get => _mcpBridge; private set => SetProperty(ref _mcpBridge, value); }

        public void Deliver(AgentEventDto ev, bool beforeFirstPrompt = false)
        {
            Apply(ev, beforeFirstPrompt);
        }

        /// <summary>Each figure the new event reports replaces the old one; the rest are kept.</summary>
        private static UsageDto MergeUsage(UsageDto previous, UsageDto next)
        {
            if (previous == null)
            {
                return next;
            }
            return new UsageDto(next.ContextTokens ?? previous.ContextTokens, next.TotalTokens ?? previous.TotalTokens);
        }

        /// <summary>
        /// Settles this turn's rows that never got their toolDone: done when the turn ended, cancelled
        /// when it was stopped. A stopped turn's background tasks never report back, so they are
        /// forgotten; returns how many were still out.
        /// </summary>
        private int SettleOpenToolRows(string stopReason)
        {
            bool stopped = string.Equals(stopReason, "cancelled", StringComparison.OrdinalIgnoreCase);
            ToolStatus settled = stopped ? ToolStatus.Cancelled : ToolStatus.Succeeded;
            foreach (string id in _turnToolIds)
            {
                if (_toolsById.TryGetValue(id, out var row) && row.Status == ToolStatus.Running)
                {
                    row.Status = settled;
                }
            }
            foreach (var edit in _editsByKey.Values.Where(e => e.Status == ToolStatus.Running))
            {
                edit.Status = settled;
            }
            if (!stopped)
            {
                return 0;
            }
            int outstanding = _outstandingLaunches;
            _outstandingLaunches = 0;
            return outstanding;
        }

        /// <summary>A launched background task reported back to the agent.</summary>
        private void NoteBackgroundTaskReturned()
        {
            if (_outstandingLaunches > 0)
            {
                _outstandingLaunches--;
            }
        }

        /// <summary>Takes the session's MCP servers.</summary>
        private void ApplyMcpRoster(McpRosterDto roster) => McpRoster = roster;

        /// <summary>Takes the bridge's state.</summary>
        private void ApplyMcpBridge(McpBridgeDto bridge) => McpBridge = bridge;

        private static NoticeKind NoticeKindFor(string level)
        {
            // An unknown or missing level is informational.
            switch (level?.Trim().ToLowerInvariant())
            {
                case "warning":
                case "warn":
                    return NoticeKind.Warning;
                case "error":
                    return NoticeKind.Error;
                default:
                    return NoticeKind.Info;
            }
        }

        /// <summary>A title on one line: each run of whitespace, newlines included, becomes one space.</summary>
        private static string CollapseTitle(string title)
        {
            return Regex.Replace(title, @"\s+", " ").Trim();
        }

        /// <summary>Whether the backend reports the call as a shell command: an "execute" kind, or a
        /// non-blank "command" argument.</summary>
        private static bool IsShellFact(string kind, string rawInputJson)
        {
            if (string.Equals(kind, "execute", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.IsNullOrEmpty(rawInputJson))
            {
                return false;
            }
            try
            {
                using var document = JsonDocument.Parse(rawInputJson);
                return document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("command", out var command)
                    && command.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(command.GetString());
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>The display name of an MCP tool ("server/tool"), or null when the name is not one.</summary>
        private static string McpDisplayNameFor(string toolName)
        {
            return IdeMcpServer.TryDisplayName(toolName, out var displayName) ? displayName : null;
        }

        /// <summary>Lights the row of the pending permission request and opens the buckets above it.
        /// The row may arrive after the request, so this is retried after each event until found.</summary>
        private void UpdatePermissionHighlight()
        {
            if (_pendingPermission == null || !_toolsById.TryGetValue(_pendingPermission, out var row))
            {
                return;
            }
            row.IsHighlighted = true;
            row.ExpandAncestors();
            _highlightedItem = row;
        }
    }
}
