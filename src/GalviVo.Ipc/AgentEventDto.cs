using System.Collections.Generic;

namespace GalviVo.Ipc;

/// <summary>
/// One event of the agent's stream, as the chat's transcript reads it. Type names the event:
/// text, thinking, toolStart, toolUpdate, toolProgress, toolOutput, toolDone, edit, plan,
/// subagents, subagentResult, mcpServerConnected, mcpRoster, mcpBridge, error, notice,
/// backgroundTaskReturned, usage, turnDone. Each type sets only the members it uses; on the
/// wire the names are camelCase.
/// </summary>
public sealed record AgentEventDto
{
    public string Type { get; init; }

    /// <summary>A reply or thinking delta, a tool's live output, or a subagent's result.</summary>
    public string? Text { get; init; }

    public string? ToolCallId { get; init; }

    /// <summary>The call a nested tool or an edit runs under.</summary>
    public string? ParentToolCallId { get; init; }

    /// <summary>The backend's title of a tool call; the server's name for mcpServerConnected; the plan's title.</summary>
    public string? Title { get; init; }

    /// <summary>The backend's kind of tool call: read, edit, execute, …</summary>
    public string? Kind { get; init; }

    /// <summary>The tool's own name, namespaced for an MCP tool (mcp__server__tool).</summary>
    public string? ToolName { get; init; }

    /// <summary>The call's arguments as JSON text.</summary>
    public string? RawInputJson { get; init; }

    public bool? IsSubagentLaunch { get; init; }

    /// <summary>A progress line, a tool's result, or an error's or notice's text.</summary>
    public string? Message { get; init; }

    public string? Details { get; init; }

    /// <summary>info, warning or error.</summary>
    public string? NoticeLevel { get; init; }

    public bool? Success { get; init; }

    public bool? LaunchedInBackground { get; init; }

    public string? ErrorText { get; init; }

    public PermissionOutcomeDto? Permission { get; init; }

    /// <summary>Whether the conversation's own thread produced the event (not a subagent's).</summary>
    public bool? HostAuthored { get; init; }

    public string? Path { get; init; }

    public string? OldText { get; init; }

    public string? NewText { get; init; }

    /// <summary>The 1-based line the edit sits at, when the backend reports it.</summary>
    public int? EditLine { get; init; }

    public string? EditIntent { get; init; }

    public string? EditOperation { get; init; }

    public IReadOnlyList<PlanItemDto>? PlanItems { get; init; }

    public IReadOnlyList<SubagentDto>? Subagents { get; init; }

    public string? SubagentSessionId { get; init; }

    public McpRosterDto? McpRoster { get; init; }

    public McpBridgeDto? McpBridge { get; init; }

    public UsageDto? Usage { get; init; }

    /// <summary>Why the turn ended: end_turn, cancelled, max_tokens, …</summary>
    public string? StopReason { get; init; }
}

/// <summary>Status: pending, inProgress or completed.</summary>
public sealed record PlanItemDto(string Id, string Description, string Status);

/// <summary>One subagent of the crew; Group gathers the ones launched together.</summary>
public sealed record SubagentDto(string SessionId, string Name, string? Description, string? Status, string? StatusMessage, string? Group);

/// <summary>The MCP servers the agent's session has, each with its status (connected, pending, failed, …).</summary>
public sealed record McpRosterDto(IReadOnlyList<McpServerStatusDto> Servers);

public sealed record McpServerStatusDto(string Name, string Status);

/// <summary>
/// Token figures; a null figure is one this event does not report. ContextTokens is the
/// context watermark of the last API call, TotalTokens is cumulative.
/// </summary>
public sealed record UsageDto(long? ContextTokens = null, long? TotalTokens = null);

/// <summary>
/// A tool call's permission record. Kind: agentDecided, allowed, denied, allowedByRule,
/// deniedByRule, allowedByDefaultMode.
/// </summary>
public sealed record PermissionOutcomeDto(string Kind, string? Rule = null, bool RulePersisted = false, bool CautionPrompted = false, string? CautionReason = null);
