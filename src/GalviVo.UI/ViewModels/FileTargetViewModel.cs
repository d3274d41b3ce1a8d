using System;
using System.Threading.Tasks;
using GalviVo.Core.Ide;
using GalviVo.UI.Mvvm;

namespace GalviVo.UI.ViewModels;

/// <summary>A file, and the line in it, that a row links to; the link opens it in the IDE.</summary>
public class FileTargetViewModel : ObservableObject
{
    private readonly Func<string, int, Task> _openFile;

    public FileTargetViewModel(string path, int line, string root, Func<string, int, Task> openFile)
    {
        // A relative path is anchored at the agent's root, so the IDE gets one absolute identity.
        Path = WorkspacePath.Absolute(path, root);
        Line = line;
        DisplayPath = WorkspacePath.Relative(Path, root);
        _openFile = openFile;
        OpenCommand = new RelayCommand(Open, () => CanOpen);
    }

    public string Path { get; }

    /// <summary>1-based; 0 when there is no line to go to.</summary>
    public int Line { get; }

    public string DisplayPath { get; }

    public bool CanOpen => _openFile != null && !string.IsNullOrWhiteSpace(Path);

    public RelayCommand OpenCommand { get; }

    private async void Open()
    {
        try { await _openFile(Path, Line); } catch { /* IDE failure: the file simply doesn't open */ }
    }
}
