using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GalviVo.UI.ViewModels;

public enum PlanTaskStatus
{
    Pending,
    InProgress,
    Completed,
}

/// <summary>The agent's task list. Snapshots update it in place: a task keeps its object, found by id.</summary>
public sealed class PlanItemViewModel : ChatItemViewModel
{
    private string _title;

    public PlanItemViewModel(string title, IEnumerable<PlanTaskViewModel> tasks)
    {
        _title = title;
        Tasks = new ObservableCollection<PlanTaskViewModel>(tasks);
    }

    public string Title { get => _title; private set => SetProperty(ref _title, value); }

    public ObservableCollection<PlanTaskViewModel> Tasks { get; }

    /// <summary>Whether every task is done.</summary>
    public bool IsComplete => Tasks.All(t => t.Completed);

    /// <summary>Takes a new snapshot: its order and tasks, with the known ones' statuses updated in place.</summary>
    public void Update(string title, IReadOnlyList<PlanTaskViewModel> tasks)
    {
        if (!string.IsNullOrEmpty(title)) Title = title;
        var known = Tasks.Where(t => t.Id != null).GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First());
        var next = tasks.Select(t =>
        {
            if (t.Id == null || !known.TryGetValue(t.Id, out var task)) return t;
            task.Status = t.Status;
            return task;
        }).ToList();
        Tasks.Clear();
        foreach (var task in next) Tasks.Add(task);
        OnPropertyChanged(nameof(IsComplete));
    }

    /// <summary>Settles every task as done, for a plan the backend cleared.</summary>
    public void CompleteAll()
    {
        foreach (var task in Tasks) task.Status = PlanTaskStatus.Completed;
        OnPropertyChanged(nameof(IsComplete));
    }

    public override string CopyText =>
        string.Join("\n", new[] { _title }.Where(s => !string.IsNullOrEmpty(s)).Concat(Tasks.Select(t => (t.Completed ? "[x] " : "[ ] ") + t.Description)));
}
