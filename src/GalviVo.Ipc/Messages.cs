/*
 * Immutable request and response records for prompting, steering, choosing a model, summarizing a
 * transcript and listing backend sessions, with value equality from being records; prompt and
 * steer requests share one attachment record.
 */
namespace GalviVo.Ipc;

/// <summary>
/// Attachments defaults to null, so a caller can omit it and must treat null as no attachments.
/// </summary>
public sealed record PromptRequest(string Text, System.Collections.Generic.IReadOnlyList<PromptAttachmentDto>? Attachments = null);

public sealed record PromptAttachmentDto(string Name, string MimeType, string Data);

public sealed record SetModelRequest(string ModelId);

public sealed record PromptResponse(string StopReason);

public sealed record SteerRequest(string Text, System.Collections.Generic.IReadOnlyList<PromptAttachmentDto>? Attachments = null);

public sealed record SteerResponse(string Outcome);

public sealed record SummarizeRequest(string ProviderId, string ModelId, string WorkspaceRootPath, string Transcript, string SourceWorkingDirectory);

public sealed record SummarizeResponse(string Summary);

public sealed record ListBackendSessionsRequest(string ProviderId, string WorkspaceRootPath);

/// <summary>
/// Reason is nullable while Sessions is not, so a response always carries a list, possibly empty.
/// </summary>
public sealed record ListBackendSessionsResponse(bool Supported, string? Reason, System.Collections.Generic.IReadOnlyList<BackendSessionDto> Sessions);

/// <summary>
/// Title and UpdatedAt may each be null, so consumers must handle a session with neither.
/// </summary>
public sealed record BackendSessionDto(string SessionId, string? Title, System.DateTimeOffset? UpdatedAt);
