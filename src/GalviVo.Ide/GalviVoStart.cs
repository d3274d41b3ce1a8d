using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE80;
using GalviVo.Core.Ide;
using GalviVo.UI.ViewModels;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace GalviVo.Ide
{
    /// <summary>
    /// What Visual Studio creates with its DTE and its Roslyn workspace: one write journal, the
    /// tool catalogue over it, and the chat over it whose openers go through the IDE.
    /// </summary>
    public sealed class GalviVoStart : IDisposable
    {
        private readonly IDisposable _debugEvents;
        private readonly string _root;

        public GalviVoStart(DTE2 dte, VisualStudioWorkspace workspace)
        {
            var writes = new FileWriteJournal();
            Tools = new VsToolCatalog(dte, workspace, VsToolCatalog.FindCSharpCodeFixProviders(), writes, Guid.NewGuid().ToString("N"));
            // The evaluator reads the frames of the thread the debugger last stopped on.
            _debugEvents = Ad7DebugEvents.Advise(ServiceProvider.GlobalProvider);
            // The solution's folder is the agent's path root: relative paths in events are measured from it.
            _root = Path.GetDirectoryName(dte.Solution.FullName);
            Chat = new ChatViewModel(writes, _root, OpenDiffAsync, OpenFileAsync, OpenFileAtDiffAsync);
        }

        public VsToolCatalog Tools { get; }

        public ChatViewModel Chat { get; }

        /// <summary>Opens the file at a line, the same way open_file does.</summary>
        private Task OpenFileAsync(string path, int line)
        {
            return Tools.CallAsync("open_file", Json.Object(("file", path), ("line", line)), CancellationToken.None);
        }

        /// <summary>Opens the file at the edit, found in the file as it is now.</summary>
        private Task OpenFileAtDiffAsync(string path, string oldText, string newText, int? line)
        {
            return OpenFileAsync(path, DiffSideBuilder.LocateLine(File.ReadAllText(WorkspacePath.Absolute(path, _root)), oldText, newText, line));
        }

        /// <summary>
        /// Shows the edit in Visual Studio's diff view: the old side rebuilt from the file as it
        /// is now, against the file itself. Without a confident old side the file opens at the edit.
        /// </summary>
        private async Task OpenDiffAsync(string path, string oldText, string newText, int? line)
        {
            path = WorkspacePath.Absolute(path, _root);
            DiffSides sides = DiffSideBuilder.TryBuild(File.ReadAllText(path), oldText, newText, line);
            if (sides == null)
            {
                await OpenFileAtDiffAsync(path, oldText, newText, line);
                return;
            }
            string left = Path.Combine(Path.GetTempPath(), "GalviVo", Guid.NewGuid().ToString("N"), Path.GetFileName(path));
            Directory.CreateDirectory(Path.GetDirectoryName(left));
            File.WriteAllText(left, sides.OldSide);
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var diff = (IVsDifferenceService)ServiceProvider.GlobalProvider.GetService(typeof(SVsDifferenceService));
            string name = Path.GetFileName(path);
            diff.OpenComparisonWindow2(left, path, name + " (edit)", path, name + " before the edit", name, null, null, 0);
        }

        public void Dispose() => _debugEvents.Dispose();
    }
}
