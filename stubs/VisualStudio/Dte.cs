// Stands in for Visual Studio (the host): the automation model (DTE2) over one solution — solution
// and projects, a build that really compiles with Roslyn and fills the Error List, documents and the
// caret, the Output window's Debug pane. Plain classes behind Automation proxies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using DiagnosticSeverity = Microsoft.CodeAnalysis.DiagnosticSeverity;

namespace Microsoft.VisualStudio.StandIn
{
    /// <summary>The DTE2 the host hands out, also answering as EnvDTE.DTE.</summary>
    public interface IDte : DTE2, DTE { }

    internal sealed class DteObject
    {
        private readonly VisualStudioHost _host;
        private readonly AutomationList<Document> _documents = new AutomationList<Document>();

        internal DteObject(VisualStudioHost host)
        {
            _host = host;
            Solution = Automation.As<Solution>(new SolutionObject(host));
            var panes = new AutomationList<OutputWindowPane>();
            panes.Items.Add(Automation.As<OutputWindowPane>(DebugPane));
            ToolWindows = Automation.As<ToolWindows>(new
            {
                ErrorList = Automation.As<ErrorList>(new { ErrorItems = Automation.As<ErrorItems>(host.ErrorItems) }),
                OutputWindow = Automation.As<OutputWindow>(new { OutputWindowPanes = Automation.As<OutputWindowPanes>(panes) }),
            });
        }

        internal OutputPaneObject DebugPane { get; } = new OutputPaneObject();

        /// <summary>Where devenv.exe would be: Visual Studio's tools (vstest.console) lie beside it.</summary>
        public string FullName => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devenv.exe");

        public Solution Solution { get; }

        public EnvDTE.Debugger Debugger => Automation.As<EnvDTE.Debugger>(_host.Debug);

        public ToolWindows ToolWindows { get; }

        public ItemOperations ItemOperations => Automation.As<ItemOperations>(this);

        public Documents Documents => Automation.As<Documents>(_documents);

        public Document ActiveDocument { get; private set; }

        /// <summary>ItemOperations.OpenFile: opens the document (once); activating its window makes it the active one.</summary>
        public Window OpenFile(string FileName, string ViewKind)
        {
            string path = Path.GetFullPath(FileName);
            Document document = _documents.Items.FirstOrDefault(d => string.Equals(d.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (document == null) _documents.Items.Add(document = Automation.As<Document>(new DocumentObject(this, path)));
            return Automation.As<Window>(Automation.TargetOf<DocumentObject>(document));
        }

        /// <summary>An open editor: document, window and caret in one.</summary>
        private sealed class DocumentObject
        {
            private readonly DteObject _dte;

            internal DocumentObject(DteObject dte, string path) { _dte = dte; FullName = path; }

            public string FullName { get; }

            /// <summary>Applied changes reach the file at once, so an open document has nothing unsaved.</summary>
            public bool Saved => true;

            public object Selection => Automation.As<TextSelection>(this);

            public int CurrentLine { get; private set; } = 1;

            public void Activate() => _dte.ActiveDocument = Automation.As<Document>(this);

            public void GotoLine(int Line, bool Select) => CurrentLine = Line;
        }
    }

    internal sealed class SolutionObject
    {
        internal SolutionObject(VisualStudioHost host)
        {
            FullName = host.SolutionFile;
            // Kind is vsProjectKind for C#.
            foreach (var (name, path) in ProjectFile.InSolution(FullName))
                ProjectList.Items.Add(Automation.As<Project>(new
                {
                    Name = name, FullName = path, UniqueName = path.Substring(Path.GetDirectoryName(FullName).Length + 1).Replace('/', '\\'), Kind = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}",
                }));
            SolutionBuild = Automation.As<SolutionBuild>(new SolutionBuildObject(host, ProjectList));
        }

        internal AutomationList<Project> ProjectList { get; } = new AutomationList<Project>();

        public string FullName { get; }

        public Projects Projects => Automation.As<Projects>(ProjectList);

        public SolutionBuild SolutionBuild { get; }

        /// <summary>An item of the file when a project compiles it as the files are on disk now (SDK projects pick up new files), else null.</summary>
        public ProjectItem FindProjectItem(string FileName) =>
            ProjectList.Items.Any(p => new ProjectFile(p.FullName).CompileFiles().Contains(Path.GetFullPath(FileName), StringComparer.OrdinalIgnoreCase))
                ? Automation.As<ProjectItem>(new { Name = Path.GetFileName(FileName) }) : null;
    }

    internal sealed class SolutionBuildObject
    {
        private readonly VisualStudioHost _host;
        private readonly AutomationList<Project> _projects;

        internal SolutionBuildObject(VisualStudioHost host, AutomationList<Project> projects) { _host = host; _projects = projects; }

        public vsBuildState BuildState { get; private set; } = vsBuildState.vsBuildStateNotStarted;

        /// <summary>How many projects failed in the last build.</summary>
        public int LastBuildInfo { get; private set; }

        public SolutionConfiguration ActiveConfiguration => Automation.As<SolutionConfiguration>(new { Name = "Debug" });

        public void Build(bool WaitForBuildToFinish) => Start(null, true);

        public void Clean(bool WaitForCleanToFinish) => Start(null, false);

        public void BuildProject(string SolutionConfiguration, string ProjectUniqueName, bool WaitForBuildToFinish) =>
            Start(_projects.Items.First(p => p.UniqueName == ProjectUniqueName).Name, true);

        /// <summary>On the UI thread: Error List cleared and UpdateSolution_Begin; the compile in the background; back on the UI thread the Error List, Done and UpdateSolution_Done.</summary>
        private void Start(string project, bool compile)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            BuildState = vsBuildState.vsBuildStateInProgress;
            _host.ErrorItems.Items.Clear();
            int cancel = 0;
            foreach (IVsUpdateSolutionEvents sink in _host.BuildManager.Sinks) sink.UpdateSolution_Begin(ref cancel);
            _host.JoinableTaskFactory.RunAsync(async () =>
            {
                await TaskScheduler.Default;
                var (items, failed) = compile ? Compile(project) : (new List<ErrorItem>(), 0);
                await _host.JoinableTaskFactory.SwitchToMainThreadAsync();
                _host.ErrorItems.Items.AddRange(items);
                LastBuildInfo = failed;
                BuildState = vsBuildState.vsBuildStateDone;
                foreach (IVsUpdateSolutionEvents sink in _host.BuildManager.Sinks) sink.UpdateSolution_Done(failed == 0 ? 1 : 0, 1, 0);
            });
        }

        /// <summary>Compiles the solution, or one project with those it depends on, from the files as they are now.</summary>
        private (List<ErrorItem> Items, int Failed) Compile(string projectName)
        {
            var items = new List<ErrorItem>();
            ErrorItem Item(DiagnosticSeverity severity, string description, string file, int line, int column, string project) => Automation.As<ErrorItem>(new
            {
                ErrorLevel = severity == DiagnosticSeverity.Error ? vsBuildErrorLevel.vsBuildErrorLevelHigh : vsBuildErrorLevel.vsBuildErrorLevelMedium,
                Description = description, FileName = file, Line = line, Column = column, Project = project,
            });
            try
            {
                _host.Workspace.Refresh();
                var solution = _host.Workspace.CurrentSolution;
                var chosen = solution.Projects.FirstOrDefault(p => p.Name == projectName);
                var projects = chosen == null ? solution.Projects
                    : solution.Projects.Where(p => p == chosen || solution.GetProjectDependencyGraph().GetProjectsThatThisProjectTransitivelyDependsOn(chosen.Id).Contains(p.Id));
                int failed = 0;
                foreach (var project in projects)
                {
                    var diagnostics = project.GetCompilationAsync().Result.GetDiagnostics().Where(d => d.Severity >= DiagnosticSeverity.Warning && !d.IsSuppressed).ToList();
                    if (diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error)) failed++;
                    items.AddRange(diagnostics.Select(d => (d, Span: d.Location.GetLineSpan())).Select(x => Item(x.d.Severity, x.d.GetMessage(), x.Span.Path ?? "",
                        x.Span.IsValid ? x.Span.StartLinePosition.Line + 1 : 0, x.Span.IsValid ? x.Span.StartLinePosition.Character + 1 : 0, project.Name)));
                }
                return (items, failed);
            }
            catch (Exception ex)
            {
                // The build itself broke (an unreadable project file, say): a failed build.
                items.Add(Item(DiagnosticSeverity.Error, "The build failed: " + ex.Message, "", 0, 0, projectName ?? ""));
                return (items, 1);
            }
        }
    }

    /// <summary>SVsSolutionBuildManager: the sinks that hear builds begin and end.</summary>
    internal sealed class BuildManagerObject
    {
        private readonly Dictionary<uint, IVsUpdateSolutionEvents> _sinks = new Dictionary<uint, IVsUpdateSolutionEvents>();
        private uint _last;

        internal List<IVsUpdateSolutionEvents> Sinks => _sinks.Values.ToList();

        public int AdviseUpdateSolutionEvents(IVsUpdateSolutionEvents pIVsUpdateSolutionEvents, out uint pdwCookie)
        {
            _sinks[pdwCookie = ++_last] = pIVsUpdateSolutionEvents;
            return 0;
        }

        public int UnadviseUpdateSolutionEvents(uint dwCookie)
        {
            _sinks.Remove(dwCookie);
            return 0;
        }
    }

    /// <summary>The Output window's Debug pane; its TextDocument's start and end points read its text.</summary>
    internal sealed class OutputPaneObject
    {
        private readonly System.Text.StringBuilder _text = new System.Text.StringBuilder();

        public string Guid => VSConstants.OutputWindowPaneGuid.DebugPane_guid.ToString("B");

        public void OutputString(string Text) => _text.Append(Text);

        public TextDocument TextDocument => Automation.As<TextDocument>(new { StartPoint = Automation.As<TextPoint>(new Point(this, false)), EndPoint = Automation.As<TextPoint>(new Point(this, true)) });

        private sealed class Point
        {
            private readonly OutputPaneObject _pane;
            private readonly bool _atEnd;

            internal Point(OutputPaneObject pane, bool atEnd) { _pane = pane; _atEnd = atEnd; }

            public EditPoint CreateEditPoint() => Automation.As<EditPoint>(this);

            /// <summary>The text between this point and the other.</summary>
            public string GetText(object PointOrCount) => _atEnd == Automation.TargetOf<Point>(PointOrCount)._atEnd ? "" : _pane._text.ToString();
        }
    }
}
