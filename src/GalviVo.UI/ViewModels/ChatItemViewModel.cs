using System.Windows;
using GalviVo.Core;
using GalviVo.UI.Mvvm;

namespace GalviVo.UI.ViewModels;

/// <summary>
/// Base of everything the native chat window can show. One node of the conversation tree.
///
/// <para><c>Parent</c> is the bucket the node sits in (<c>null</c> at the root) — that is what
/// lets the view expand the path down to a single node.</para>
/// </summary>
public abstract class ChatItemViewModel : ObservableObject
{
    private bool _isHighlighted;
    private PermissionOutcome? _permission;
    private bool _permissionSettled;

    protected ChatItemViewModel()
    {
        CopyCommand = new RelayCommand(Copy);
    }

    /// <summary>Whether the row came from the session's setup, before the first prompt.</summary>
    public bool IsSessionSetup { get; set; }

    /// <summary>Whether this node is highlighted.</summary>
    public bool IsHighlighted
    {
        get => _isHighlighted;
        set => SetProperty(ref _isHighlighted, value);
    }

    /// <summary>
    /// How the permission for this tool call was settled, or <c>null</c> when there is no record.
    /// </summary>
    public PermissionOutcome? Permission
    {
        get => _permission;
        set
        {
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications are skipped. The glyph, tone and summary properties are computed, so
            // they raise nothing themselves and must be announced here.
            if (!SetProperty(ref _permission, value)) return;
            OnPropertyChanged(nameof(PermissionGlyph));
            OnPropertyChanged(nameof(HasPermissionGlyph));
            OnPropertyChanged(nameof(PermissionGlyphTone));
            OnPropertyChanged(nameof(PermissionSummary));
            OnPropertyChanged(nameof(HasPermissionSummary));
            OnPermissionDisplayChanged();
        }
    }

    /// <summary>
    /// Whether the tool's request has played out. Until then a node without a record shows
    /// no permission mark at all.
    /// </summary>
    public bool PermissionSettled
    {
        get => _permissionSettled;
        set
        {
            // This raises the same set as Permission, because every derived property reads both
            // fields.
            if (!SetProperty(ref _permissionSettled, value)) return;
            OnPropertyChanged(nameof(PermissionGlyph));
            OnPropertyChanged(nameof(HasPermissionGlyph));
            OnPropertyChanged(nameof(PermissionGlyphTone));
            OnPropertyChanged(nameof(PermissionSummary));
            OnPropertyChanged(nameof(HasPermissionSummary));
            OnPermissionDisplayChanged();
        }
    }

    /// <summary>
    /// The narrow label beside a call — <c>✓</c> allowed, <c>✗</c> refused, <c>»</c> allowed
    /// automatically by a rule or the permission mode, <c>–</c> settled without a record —
    /// <c>null</c> with nothing to say.
    /// </summary>
    public string? PermissionGlyph => _permission?.Kind switch
    {
        PermissionOutcomeKind.AgentDecided => null,
        PermissionOutcomeKind.Allowed => "✓",
        PermissionOutcomeKind.Denied or PermissionOutcomeKind.DeniedByRule => "✗",
        PermissionOutcomeKind.AllowedByRule or PermissionOutcomeKind.AllowedByDefaultMode => "»",
        _ => _permissionSettled ? "–" : null,
    };

    /// <summary>Whether the badge has anything to draw — keeps an empty reserved slot collapsed.</summary>
    public bool HasPermissionGlyph => PermissionGlyph is not null;

    /// <summary>The tone the badge is tinted with.</summary>
    public string? PermissionGlyphTone => _permission?.Kind switch
    {
        PermissionOutcomeKind.AgentDecided => null,
        PermissionOutcomeKind.Allowed => "Allowed",
        PermissionOutcomeKind.Denied or PermissionOutcomeKind.DeniedByRule => "Denied",
        PermissionOutcomeKind.AllowedByRule or PermissionOutcomeKind.AllowedByDefaultMode => "Auto",
        _ => _permissionSettled ? "Unknown" : null,
    };

    /// <summary>
    /// Called whenever the permission display changes; overridden by node kinds that lay
    /// the permission mark out themselves.
    /// </summary>
    protected virtual void OnPermissionDisplayChanged() { }

    /// <summary>
    /// The plain-English statement of the permission record, for a tooltip.
    /// <c>null</c> with nothing to say.
    /// </summary>
    public string? PermissionSummary
    {
        get
        {
            // Nothing is said until either a record exists or the request has settled. This
            // matches PermissionGlyph being null in that state.
            if (!_permissionSettled && _permission is null) return null;
            if (_permission is null) return "Permission: no record — an older conversation, or replayed history.";

            // "reason" is only used by the two by-rule kinds.
            string reason = _permission.RulePersisted ? "saved rule" : "rule for this session";
            string? detail = string.IsNullOrWhiteSpace(_permission.Rule) ? null : _permission.Rule;
            string summary = _permission.Kind switch
            {
                PermissionOutcomeKind.AgentDecided => "Permission: the agent did not ask — it decided by its own rules and never consulted GalviVo.",
                PermissionOutcomeKind.Allowed => detail is null ? "Permission: you allowed this." : $"Permission: you allowed this, and saved “{detail}”.",
                PermissionOutcomeKind.Denied => detail is null ? "Permission: you refused this." : $"Permission: you refused this, and saved “{detail}”.",
                PermissionOutcomeKind.AllowedByRule => $"Permission: allowed automatically by a {reason}" + (detail is null ? "." : $" ({detail})."),
                PermissionOutcomeKind.DeniedByRule => $"Permission: refused automatically by a {reason}" + (detail is null ? "." : $" ({detail})."),
                PermissionOutcomeKind.AllowedByDefaultMode =>
                    "Permission: allowed by the current permission mode" + (detail is null ? "." : $" ({detail})."),
                _ => "Permission: unrecognised record.",
            };

            // The caution sentence is added to every kind of summary, including AgentDecided.
            if (!_permission.CautionPrompted) return summary;
            string reasonStated = _permission.CautionReason
                ?? "it matched an always-prompt rule, which overrides allow rules and the mode.";
            return $"{summary} You were asked because {reasonStated}";
        }
    }

    /// <summary>Whether there is a statement, for binding a tooltip's visibility.</summary>
    public bool HasPermissionSummary => PermissionSummary is not null;

    /// <summary>Copies this item's text, wherever it is in the tree.</summary>
    public RelayCommand CopyCommand { get; }

    /// <summary>The bucket this node sits in — <c>null</c> at the root of the window.</summary>
    public ToolItemViewModel? Parent { get; internal set; }

    /// <summary>
    /// Opens every bucket between this node and the root, so the node is on screen.
    /// </summary>
    public void ExpandAncestors()
    {
        // The walk stops at a root-level node, whose Parent is null. Each bucket on the way is
        // both expanded and told which child to bring into view.
        for (ChatItemViewModel node = this; node.Parent is { } parent; node = parent)
        {
            parent.IsExpanded = true;
            parent.EnsureChildVisible(node);
        }
    }

    /// <summary>
    /// The ancestor (or this node) that sits directly inside <paramref name="scope"/>.
    /// <c>null</c> when the node is not within the scope at all.
    /// </summary>
    public ChatItemViewModel? AncestorWithin(ToolItemViewModel? scope)
    {
        ChatItemViewModel node = this;
        // A null scope means the root of the window. The node that sits at the root is returned,
        // or this node when it is already there.
        while (!ReferenceEquals(node.Parent, scope))
        {
            // Reaching the root without meeting the scope means the node is outside it.
            if (node.Parent is not { } parent) return null;
            node = parent;
        }
        return node;
    }

    /// <summary>The outermost bucket this node sits in — itself when it sits at the root.</summary>
    public ChatItemViewModel RootAncestor
    {
        get { ChatItemViewModel node = this; while (node.Parent is { } parent) node = parent; return node; }
    }

    /// <summary>What copying this node puts on the clipboard. <c>null</c> means nothing.</summary>
    public virtual string? CopyText => null;

    private void Copy()
    {
        try
        {
            // Empty or null text copies nothing, so the clipboard keeps its contents.
            if (!string.IsNullOrEmpty(CopyText)) Clipboard.SetText(CopyText);
        }
        catch
        {
            // The clipboard is momentarily unavailable; copying can wait.
        }
    }
}
