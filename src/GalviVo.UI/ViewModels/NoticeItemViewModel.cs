namespace GalviVo.UI.ViewModels;

public enum NoticeKind
{
    Info,
    Warning,
    Error,
}

/// <summary>A line the window itself says: an error, a warning or a note, with optional details.</summary>
public sealed class NoticeItemViewModel : ChatItemViewModel
{
    public NoticeItemViewModel(string message, NoticeKind kind, string? details = null)
    {
        Message = message;
        Kind = kind;
        Details = details;
    }

    public string Message { get; }

    public NoticeKind Kind { get; }

    public string? Details { get; }

    public bool HasDetails => !string.IsNullOrEmpty(Details);

    public override string CopyText => HasDetails ? Message + "\n" + Details : Message;
}
