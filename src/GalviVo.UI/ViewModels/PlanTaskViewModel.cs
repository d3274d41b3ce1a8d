using GalviVo.UI.Mvvm;

namespace GalviVo.UI.ViewModels
{
    /// <summary>
    /// One agent-declared task on the session's task list. A status change updates this object
    /// in place rather than replacing it.
    /// </summary>
    public sealed class PlanTaskViewModel : ObservableObject
    {
        private PlanTaskStatus _status;
        public string Id { get; }
        public string Description { get; }

        public PlanTaskStatus Status
        {
            get { return _status; }
            // Completed, InProgress and Glyph derive from the status. They are raised only when
            // SetProperty reports an actual change.
            set { if (SetProperty(ref _status, value)) { OnPropertyChanged(nameof(Completed)); OnPropertyChanged(nameof(InProgress)); OnPropertyChanged(nameof(Glyph)); } }
        }

        public bool Completed { get { return _status == PlanTaskStatus.Completed; } }
        public bool InProgress { get { return _status == PlanTaskStatus.InProgress; } }

        // Checkbox glyphs: checked, indeterminate, empty.
        public string Glyph
        {
            // Any status other than Completed or InProgress shows the empty box.
            get { return _status == PlanTaskStatus.Completed ? "\uE73A" : (_status == PlanTaskStatus.InProgress ? "\uE73C" : "\uE739"); }
        }

        public PlanTaskViewModel(string id, string description, PlanTaskStatus status)
        {
            // This sets the field directly, so no change notification is raised during
            // construction.
            Id = id; Description = description; _status = status;
        }
    }
}
