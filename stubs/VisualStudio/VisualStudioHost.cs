// Stands in for Visual Studio (the host): whoever plays Visual Studio (the example program, the tests)
// opens a solution here, on the thread that becomes the main thread, and gets the DTE2, the workspace
// and the global services, plus the host's own state that no tool can make: a debugger stopped with
// given locals, and text in the Debug pane.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EnvDTE80;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.StandIn
{
    /// <summary>What the difference service was last asked to compare.</summary>
    public sealed record Comparison(string LeftFile, string RightFile, string Caption, string LeftLabel, string RightLabel);

    public sealed class VisualStudioHost : IDisposable
    {
        private readonly SynchronizationContext _previousContext = SynchronizationContext.Current;
        private readonly DteObject _dte;

        private VisualStudioHost(string solutionFile)
        {
            SolutionFile = Path.GetFullPath(solutionFile);
            SynchronizationContext.SetSynchronizationContext(new SingleThreadedSynchronizationContext());
            JoinableTaskContext = new JoinableTaskContext();
            Workspace = new VisualStudioWorkspace(SolutionFile);
            _dte = new DteObject(this);
            Dte = Automation.As<IDte>(_dte);
        }

        /// <summary>The open host, which ThreadHelper and ServiceProvider.GlobalProvider answer for.</summary>
        public static VisualStudioHost Current { get; private set; }

        public string SolutionFile { get; }

        public DTE2 Dte { get; }

        public VisualStudioWorkspace Workspace { get; }

        public JoinableTaskContext JoinableTaskContext { get; }

        public JoinableTaskFactory JoinableTaskFactory => JoinableTaskContext.Factory;

        public Comparison LastComparison { get; private set; }

        internal AutomationList<ErrorItem> ErrorItems { get; } = new AutomationList<ErrorItem>();

        internal BuildManagerObject BuildManager { get; } = new BuildManagerObject();

        internal DebuggerObject Debug { get; } = new DebuggerObject();

        /// <summary>Opens the solution with the calling thread as Visual Studio's main thread (closing a host still open).</summary>
        public static VisualStudioHost Open(string solutionFile)
        {
            Current?.Dispose();
            return Current = new VisualStudioHost(solutionFile);
        }

        internal static VisualStudioHost RequireCurrent() => Current ?? throw new InvalidOperationException("Visual Studio is not running: open the stand-in with VisualStudioHost.Open first.");

        /// <summary>The debugger stops at the file's (1-based) line in the method with these locals, and tells the AD7 callbacks.</summary>
        public void BreakAt(string file, int line, string method, IReadOnlyDictionary<string, object> locals) => Debug.BreakAt(file, line, method, locals);

        /// <summary>What the program writes to the Debug pane of the Output window.</summary>
        public void WriteDebugOutput(string text) => _dte.DebugPane.OutputString(text);

        public object GetService(Type serviceType) =>
            serviceType == typeof(SDTE) ? Dte
            : serviceType == typeof(SVsSolutionBuildManager) ? Automation.As<IVsSolutionBuildManager2>(BuildManager)
            : serviceType == typeof(SVsShellDebugger) ? Automation.As<IVsDebugger>(Debug)
            : serviceType == typeof(SVsDifferenceService) ? Automation.As<IVsDifferenceService>(this)
            : (object)null;

        /// <summary>IVsDifferenceService: records the comparison; there is no window frame to return.</summary>
        public IVsWindowFrame OpenComparisonWindow2(string leftFileMoniker, string rightFileMoniker, string caption, string Tooltip, string leftLabel, string rightLabel, string inlineLabel, string roles, uint grfDiffOptions)
        {
            LastComparison = new Comparison(leftFileMoniker, rightFileMoniker, caption, leftLabel, rightLabel);
            return null;
        }

        public void Dispose()
        {
            if (Current == this) Current = null;
            Workspace.Dispose();
            if (JoinableTaskContext.IsOnMainThread) SynchronizationContext.SetSynchronizationContext(_previousContext);
            JoinableTaskContext.Dispose();
        }
    }
}
