/*
 * Keeps the crew card's subagent rows keyed by session id: Upsert merges each report into the
 * matching row, adding one the first time an id appears, and SetResult attaches a returned result
 * to a row already there. Each SubagentViewModel announces its own field changes, so the bound
 * rows update in place while CopyText flattens them to text.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using GalviVo.UI.Mvvm;

namespace GalviVo.UI.ViewModels;

/// <summary>The subagents the turn launched, one row each, updated in place by session id.</summary>
public sealed class CrewItemViewModel : ChatItemViewModel
{
    public ObservableCollection<SubagentViewModel> Members { get; } = new ObservableCollection<SubagentViewModel>();

    /// <summary>Adds the subagent, or updates its row; blank fields keep what the row had.</summary>
    public void Upsert(string sessionId, string name, string description, string status, string statusMessage, string group)
    {
        var member = Find(sessionId);
        if (member == null)
        {
            // A new row starts with only its id; its other fields stay null until a report fills
            // them.
            member = new SubagentViewModel(sessionId);
            Members.Add(member);
        }
        if (!string.IsNullOrEmpty(name)) member.Name = name;
        if (!string.IsNullOrEmpty(description)) member.Description = description;
        if (!string.IsNullOrEmpty(status)) member.Status = status;
        // Unlike the other fields, a blank status message is stored, which clears the previous
        // message.
        member.StatusMessage = statusMessage;
        if (!string.IsNullOrEmpty(group)) member.Group = group;
    }

    /// <summary>Shows what the subagent returned; a session with no row has nowhere to show it.</summary>
    public void SetResult(string sessionId, string result)
    {
        var member = Find(sessionId);
        if (member != null) member.Result = result;
    }

    /// <summary>
    /// The match is ordinal, so ids that differ only in case get separate rows; Upsert never adds a
    /// second row for the same id.
    /// </summary>
    private SubagentViewModel Find(string sessionId) => Members.FirstOrDefault(m => string.Equals(m.SessionId, sessionId, StringComparison.Ordinal));

    /// <summary>
    /// One line per row, in the order the rows were added, e.g. "Explorer: running"; a missing name
    /// or status leaves that side empty.
    /// </summary>
    public override string CopyText => string.Join("\n", Members.Select(m => $"{m.Name}: {m.Status}"));
}

public sealed class SubagentViewModel : ObservableObject
{
    private string _name;
    private string _description;
    private string _status;
    private string _statusMessage;
    private string _group;
    private string _result;

    public SubagentViewModel(string sessionId)
    {
        SessionId = sessionId;
    }

    public string SessionId { get; }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string Description { get => _description; set => SetProperty(ref _description, value); }
    public string Status { get => _status; set => SetProperty(ref _status, value); }
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }
    public string Group { get => _group; set => SetProperty(ref _group, value); }
    public string Result { get => _result; set => SetProperty(ref _result, value); }
}
