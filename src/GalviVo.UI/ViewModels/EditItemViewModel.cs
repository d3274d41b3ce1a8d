using System;
using GalviVo.Core.Ide;
using GalviVo.UI.Mvvm;

namespace GalviVo.UI.ViewModels
{
    /// <summary>One proposed file change, rendered as a diff card.</summary>
    public sealed class EditItemViewModel : ChatItemViewModel
    {
        // Requests an IDE-native diff for this file. Injected by ViewModel.
        private readonly Func<string, string, string, int?, System.Threading.Tasks.Task> _openDiff;
        // Opens the file (optionally at a line) in the IDE. Injected by ViewModel.
        private readonly Func<string, int, System.Threading.Tasks.Task> _openFile;
        /// <summary>
        /// Opens the file positioned at the proposed change. When this is set, OpenFileInIde uses
        /// it and ignores _openFile.
        /// </summary>
        private readonly Func<string, string, string, int?, System.Threading.Tasks.Task> _openFileAtDiff;

        private ToolStatus _status;
        private string _oldText;
        private string _newText;
        private int? _line;
        private string _intent;
        private string _operation;
        private string _outputDetail;
        private string _errorDetail;
        private bool _isExpanded;

        // An edit carries the tool's output and error on top of the diff, like a command row.
        public string OutputDetail
        {
            get { return _outputDetail; }
            // Detail, HasDetail and CanExpand all read this field, so a change must announce them
            // as well.
            set { if (SetProperty(ref _outputDetail, value)) { RaiseDetailChanged(); } }
        }
        public string ErrorDetail
        {
            get { return _errorDetail; }
            // CanExpand depends on HasErrorDetail, so both are raised when the error text changes.
            set { if (SetProperty(ref _errorDetail, value)) { OnPropertyChanged(nameof(HasErrorDetail)); RaiseDetailChanged(); } }
        }
        public bool HasErrorDetail { get { return !string.IsNullOrEmpty(_errorDetail); } }

        /// <summary>The tool's output; no error part.</summary>
        public string Detail { get { return _outputDetail; } }

        /// <summary>Whether this card has something to disclose: output, error, or a permission
        /// summary.</summary>
        public bool CanExpand
        {
            get { return !string.IsNullOrEmpty(Detail) || HasErrorDetail || HasPermissionSummary; }
        }

        /// <summary>The disclosure row shows exactly when the card can expand.</summary>
        public bool HasDetail { get { return CanExpand; } }

        /// <summary>
        /// These three are computed and have no backing field. Every input that feeds them must
        /// call this, or bindings go stale.
        /// </summary>
        private void RaiseDetailChanged() { OnPropertyChanged(nameof(Detail)); OnPropertyChanged(nameof(HasDetail)); OnPropertyChanged(nameof(CanExpand)); }

        /// <summary>A permission display change affects whether the card can expand.</summary>
        protected override void OnPermissionDisplayChanged() { RaiseDetailChanged(); }

        public bool IsExpanded { get { return _isExpanded; } set { SetProperty(ref _isExpanded, value); } }

        public RelayCommand OpenDiffCommand { get; }
        /// <summary>
        /// The delegates are readonly, so CanOpenDiff and CanOpenFile are fixed for the card's
        /// lifetime and the command predicates never change their answer.
        /// </summary>
        public bool CanOpenDiff { get { return _openDiff != null; } }
        public RelayCommand OpenFileCommand { get; }
        public bool CanOpenFile { get { return _openFileAtDiff != null || _openFile != null; } }

        public ToolStatus Status { get { return _status; } set { SetProperty(ref _status, value); } }

        /// <summary>Why this edit was proposed.</summary>
        public string Intent { get { return _intent; } }
        public bool HasIntent { get { return !string.IsNullOrWhiteSpace(_intent); } }

        /// <summary>What the edit does in human terms.</summary>
        public string Operation { get { return _operation; } }
        public bool HasOperation { get { return !string.IsNullOrWhiteSpace(_operation); } }

        /// <summary>The absolute path of the edited file.</summary>
        public string Path { get; }
        public string DisplayPath { get; }
        public string OldText { get { return _oldText; } }
        public string NewText { get { return _newText; } }
        /// <summary>
        /// Copying gives the full path, not the workspace-relative DisplayPath.
        /// </summary>
        public override string CopyText { get { return Path; } }

        public EditItemViewModel(string path, string oldText, string newText, Func<string, string, string, int?, System.Threading.Tasks.Task> openDiff, string workspaceRoot = null, Func<string, int, System.Threading.Tasks.Task> openFile = null, int? line = null, string intent = null, string operation = null, Func<string, string, string, int?, System.Threading.Tasks.Task> openFileAtDiff = null)
        {
            Path = path;
            DisplayPath = WorkspacePath.Relative(path, workspaceRoot);
            _oldText = oldText; _newText = newText; _line = line; _intent = intent; _operation = operation;
            _openDiff = openDiff;
            _openFile = openFile;
            _openFileAtDiff = openFileAtDiff;
            OpenDiffCommand = new RelayCommand(OpenDiff, () => CanOpenDiff);
            OpenFileCommand = new RelayCommand(OpenFileInIde, () => CanOpenFile);
        }

        public void Update(string oldText, string newText, int? line = null, string intent = null, string operation = null)
        {
            _oldText = oldText; _newText = newText;
            // A null line keeps the earlier one. If the card targets line 12, Update(a, b) still
            // targets line 12.
            _line = line ?? _line;
            OnPropertyChanged(nameof(OldText)); OnPropertyChanged(nameof(NewText));
            // Blank or whitespace intent and operation leave the old values in place, so an update
            // cannot clear them.
            if (!string.IsNullOrWhiteSpace(intent)) { _intent = intent; OnPropertyChanged(nameof(Intent)); OnPropertyChanged(nameof(HasIntent)); }
            if (!string.IsNullOrWhiteSpace(operation)) { _operation = operation; OnPropertyChanged(nameof(Operation)); OnPropertyChanged(nameof(HasOperation)); }
        }

        /// <summary>
        /// This is async void because it is a command handler. The catch keeps a failing viewer
        /// from rethrowing onto the UI thread.
        /// </summary>
        private async void OpenDiff()
        {
            if (_openDiff == null) return;
            try { await _openDiff(Path, OldText, NewText, _line); } catch { /* viewer failure: no diff to open */ }
        }

        private async void OpenFileInIde()
        {
            try
            {
                if (_openFileAtDiff != null)
                {
                    await _openFileAtDiff(Path, _oldText, _newText, _line);
                }
                else if (_openFile != null)
                {
                    // With no known line, 0 is passed.
                    await _openFile(Path, _line ?? 0);
                }
            }
            catch { /* IDE failure: the file simply doesn't open */ }
        }
    }
}
