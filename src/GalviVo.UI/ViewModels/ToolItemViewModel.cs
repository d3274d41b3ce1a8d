using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GalviVo.UI.ViewModels;

/// <summary>Where a tool row (or an edit card) stands.</summary>
public enum ToolStatus
{
    Running,
    Succeeded,
    Failed,
    /// <summary>Started work in the background; reports neither success nor failure.</summary>
    Launched,
    /// <summary>Its turn was stopped before it finished.</summary>
    Cancelled,
}

/// <summary>
/// One tool call: its title, input, output and status, and a bucket for the calls and edits
/// made under it.
/// </summary>
public sealed class ToolItemViewModel : ChatItemViewModel
{
    private string _title;
    private string _kind;
    private string _inputDetail;
    private string _description;
    private ToolStatus _status;
    private string _outputDetail;
    private string _errorDetail;
    private bool _hasLiveOutput;
    private bool _isExpanded;
    private ChatItemViewModel _childInView;
    private EditItemViewModel _diff;
    private IReadOnlyList<FileTargetViewModel> _fileTargets = Array.Empty<FileTargetViewModel>();

    public ToolItemViewModel(string toolCallId, string title, string kind)
    {
        ToolCallId = toolCallId;
        _title = title;
        _kind = kind;
    }

    public string ToolCallId { get; }

    public string Title { get => _title; set => SetProperty(ref _title, value); }

    /// <summary>The backend's own title, on one line; the row falls back to it.</summary>
    public string BackendTitle { get; set; }

    /// <summary>The tool's name when the display mapper gave the title; <c>null</c> when the title is the backend's.</summary>
    public string RawToolName { get; set; }

    /// <summary>Whether the backend reported the call as a shell command, which keeps the backend's title.</summary>
    public bool HasShellFact { get; set; }

    public bool IsSubagentLaunch { get; set; }

    public string Kind { get => _kind; set => SetProperty(ref _kind, value); }

    /// <summary>The arguments, one "name: value" line each.</summary>
    public string InputDetail { get => _inputDetail; set => SetProperty(ref _inputDetail, value); }

    /// <summary>The intent the tool stated, shown beside the title.</summary>
    public string Description { get => _description; set => SetProperty(ref _description, value); }

    public ToolStatus Status { get => _status; set => SetProperty(ref _status, value); }

    /// <summary>The progress line, the live console so far, or the result.</summary>
    public string OutputDetail { get => _outputDetail; set => SetProperty(ref _outputDetail, value); }

    public string ErrorDetail { get => _errorDetail; set => SetProperty(ref _errorDetail, value); }

    /// <summary>Whether console output has streamed in; it supersedes the progress line.</summary>
    public bool HasLiveOutput => _hasLiveOutput;

    /// <summary>Adds a batch of console output; the first batch replaces the progress line.</summary>
    public void AppendLiveOutput(string text)
    {
        OutputDetail = (_hasLiveOutput ? _outputDetail : string.Empty) + text;
        if (!_hasLiveOutput)
        {
            _hasLiveOutput = true;
            OnPropertyChanged(nameof(HasLiveOutput));
        }
    }

    /// <summary>The calls and edits made under this one.</summary>
    public ObservableCollection<ChatItemViewModel> Children { get; } = new ObservableCollection<ChatItemViewModel>();

    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }

    /// <summary>The child the view is to bring into view.</summary>
    public ChatItemViewModel ChildInView { get => _childInView; private set => SetProperty(ref _childInView, value); }

    public void AddChild(ChatItemViewModel child)
    {
        child.Parent = this;
        Children.Add(child);
    }

    public void EnsureChildVisible(ChatItemViewModel child)
    {
        // Only a child of this bucket can be brought into view here.
        if (Children.Contains(child)) ChildInView = child;
    }

    /// <summary>The diff of the file this call edited, shown on the row itself.</summary>
    public EditItemViewModel Diff { get => _diff; private set => SetProperty(ref _diff, value); }

    /// <summary>
    /// Shows the edit on this row. The row holds one file's diff: the same file again updates
    /// it; another file is refused, and gets its own card.
    /// </summary>
    public bool TryAttachDiff(string path, string oldText, string newText, Func<string, string, string, int?, Task> openDiff, int? line, Func<string, string, string, int?, Task> openFileAtDiff, Func<string, int, Task> openFile, string root)
    {
        if (_diff == null)
        {
            Diff = new EditItemViewModel(path, oldText, newText, openDiff, root, openFile, line, openFileAtDiff: openFileAtDiff);
            return true;
        }
        if (!string.Equals(_diff.Path, path, StringComparison.OrdinalIgnoreCase)) return false;
        _diff.Update(oldText, newText, line);
        return true;
    }

    /// <summary>The files the call reads, as links; each call replaces the earlier set.</summary>
    public IReadOnlyList<FileTargetViewModel> FileTargets { get => _fileTargets; private set => SetProperty(ref _fileTargets, value); }

    public void AttachFileTargets(IReadOnlyList<(string Path, int Line)> targets, Func<string, int, Task> openFile, string root)
    {
        FileTargets = targets.Select(t => new FileTargetViewModel(t.Path, t.Line, root, openFile)).ToList();
    }

    public override string CopyText =>
        string.Join("\n", new[] { _title, _inputDetail, _outputDetail, _errorDetail }.Where(s => !string.IsNullOrEmpty(s)));
}
