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

        internal OutputPaneObject DebugPane { get; } = new OutputPaneObject("Debug", VSConstants.OutputWindowPaneGuid.DebugPane_guid.ToString("B").ToUpperInvariant());

        /// <summary>Where devenv.exe would be: Visual Studio's tools (vstest.console) lie beside it.</summary>
        public string FullName => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devenv.exe");

        public Solution Solution { get; }

        public EnvDTE.Debugger Debugger => Automation.As<EnvDTE.Debugger>(_host.Debug);

        public ToolWindows ToolWindows { get; }

        public ItemOperations ItemOperations => Automation.As<ItemOperations>(this);

        public Documents Documents => Automation.As<Documents>(_documents);

        public Document ActiveDocument { get; private set; }

        /// <summary>ItemOperations.OpenFile: opens the document (once) and makes it the active one.</summary>
        public Window OpenFile(string FileName, string ViewKind)
        {
            string path = Path.GetFullPath(FileName);
            if (!File.Exists(path)) throw new FileNotFoundException("The file does not exist.", path);
            Document document;
            lock (_documents.Items)
            {
                document = _documents.Items.FirstOrDefault(d => string.Equals(d.FullName, path, StringComparison.OrdinalIgnoreCase));
                if (document == null) _documents.Items.Add(document = Automation.As<Document>(new DocumentObject(this, path)));
            }
            ActiveDocument = document;
            return Automation.As<Window>(Automation.TargetOf<DocumentObject>(document));
        }

        /// <summary>An open editor: document, window and caret in one.</summary>
        private sealed class DocumentObject
        {
            private readonly DteObject _dte;

            internal DocumentObject(DteObject dte, string path) { _dte = dte; FullName = path; }

            public string FullName { get; }

            public string Name => Path.GetFileName(FullName);

            /// <summary>Applied changes reach the file at once, so an open document has nothing unsaved.</summary>
            public bool Saved => true;

            public object Selection => Automation.As<TextSelection>(this);

            public int CurrentLine { get; private set; } = 1;

            public void Activate() => _dte.ActiveDocument = Automation.As<Document>(this);

            public void GotoLine(int Line, bool Select) => CurrentLine = Line;

            /// <summary>Writes the workspace's text of the file.</summary>
            public vsSaveStatus Save(string FileName)
            {
                var solution = _dte._host.Workspace.CurrentSolution;
                var text = solution.GetDocumentIdsWithFilePath(FullName).Select(id => solution.GetDocument(id).GetTextAsync().Result).FirstOrDefault();
                if (text != null) File.WriteAllText(string.IsNullOrEmpty(FileName) ? FullName : FileName, text.ToString(), text.Encoding ?? new System.Text.UTF8Encoding(false));
                return vsSaveStatus.vsSaveSucceeded;
            }
        }
    }

    internal sealed class SolutionObject
    {
        internal SolutionObject(VisualStudioHost host)
        {
            FullName = host.SolutionFile;
            foreach (var (name, path) in ProjectFile.InSolution(FullName))
                ProjectList.Items.Add(Automation.As<Project>(new ProjectObject(name, path, path.Substring(Path.GetDirectoryName(FullName).Length + 1).Replace('/', '\\'))));
            SolutionBuild = Automation.As<SolutionBuild>(new SolutionBuildObject(host, ProjectList));
        }

        internal AutomationList<Project> ProjectList { get; } = new AutomationList<Project>();

        public string FullName { get; }

        public Projects Projects => Automation.As<Projects>(ProjectList);

        public SolutionBuild SolutionBuild { get; }

        public ProjectItem FindProjectItem(string FileName) =>
            ProjectList.Items.SelectMany(p => p.ProjectItems.Cast<ProjectItem>()).FirstOrDefault(i => string.Equals(i.get_FileNames(1), Path.GetFullPath(FileName), StringComparison.OrdinalIgnoreCase));
    }

    internal sealed class ProjectObject
    {
        internal ProjectObject(string name, string path, string uniqueName) { Name = name; FullName = path; UniqueName = uniqueName; }

        public string Name { get; }

        public string FullName { get; }

        public string UniqueName { get; }

        /// <summary>vsProjectKind for C#.</summary>
        public string Kind => "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";

        /// <summary>The compiled files as they are on disk now (SDK projects pick up new files).</summary>
        public ProjectItems ProjectItems
        {
            get
            {
                var items = new AutomationList<ProjectItem>();
                items.Items.AddRange(new ProjectFile(FullName).CompileFiles().Select(f => Automation.As<ProjectItem>(new ItemObject(f))));
                return Automation.As<ProjectItems>(items);
            }
        }

        private sealed class ItemObject
        {
            private readonly string _path;

            internal ItemObject(string path) { _path = path; }

            public string Name => Path.GetFileName(_path);

            public Project SubProject => null;

            public string get_FileNames(short index) => _path;
        }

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

        public void Build(bool WaitForBuildToFinish) => Start(null, true, WaitForBuildToFinish);

        public void Clean(bool WaitForCleanToFinish) => Start(null, false, WaitForCleanToFinish);

        public void BuildProject(string SolutionConfiguration, string ProjectUniqueName, bool WaitForBuildToFinish) =>
            Start(_projects.Items.FirstOrDefault(p => ProjectUniqueName == p.UniqueName || ProjectUniqueName == p.Name || ProjectUniqueName == p.FullName)?.Name
                ?? throw new ArgumentException($"no project '{ProjectUniqueName}' in the solution"), true, WaitForBuildToFinish);

        /// <summary>On the UI thread: Error List cleared and UpdateSolution_Begin; the compile (in the background unless waiting); back on the UI thread the Error List, Done and UpdateSolution_Done.</summary>
        private void Start(string project, bool compile, bool wait)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (BuildState == vsBuildState.vsBuildStateInProgress) throw new InvalidOperationException("A build is already in progress.");
            BuildState = vsBuildState.vsBuildStateInProgress;
            lock (_host.ErrorItems.Items) _host.ErrorItems.Items.Clear();
            int cancel = 0;
            foreach (IVsUpdateSolutionEvents sink in _host.BuildManager.Sinks) sink.UpdateSolution_Begin(ref cancel);
            if (wait)
            {
                Finish(compile ? Compile(project) : (new List<ErrorItem>(), 0));
                return;
            }
            _host.JoinableTaskFactory.RunAsync(async () =>
            {
                await TaskScheduler.Default;
                var result = compile ? Compile(project) : (new List<ErrorItem>(), 0);
                await _host.JoinableTaskFactory.SwitchToMainThreadAsync();
                Finish(result);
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

        private void Finish((List<ErrorItem> Items, int Failed) result)
        {
            lock (_host.ErrorItems.Items) _host.ErrorItems.Items.AddRange(result.Items);
            LastBuildInfo = result.Failed;
            BuildState = vsBuildState.vsBuildStateDone;
            foreach (IVsUpdateSolutionEvents sink in _host.BuildManager.Sinks) sink.UpdateSolution_Done(result.Failed == 0 ? 1 : 0, 1, 0);
        }
    }

    /// <summary>SVsSolutionBuildManager: the sinks that hear builds begin and end.</summary>
    internal sealed class BuildManagerObject
    {
        private readonly Dictionary<uint, IVsUpdateSolutionEvents> _sinks = new Dictionary<uint, IVsUpdateSolutionEvents>();
        private uint _last;

        internal List<IVsUpdateSolutionEvents> Sinks { get { lock (_sinks) return _sinks.Values.ToList(); } }

        public int AdviseUpdateSolutionEvents(IVsUpdateSolutionEvents pIVsUpdateSolutionEvents, out uint pdwCookie)
        {
            lock (_sinks) _sinks[pdwCookie = ++_last] = pIVsUpdateSolutionEvents;
            return 0;
        }

        public int UnadviseUpdateSolutionEvents(uint dwCookie)
        {
            lock (_sinks) _sinks.Remove(dwCookie);
            return 0;
        }
    }

    /// <summary>An Output window pane; its TextDocument's start and end points read its text.</summary>
    internal sealed class OutputPaneObject
    {
        private readonly System.Text.StringBuilder _text = new System.Text.StringBuilder();

        internal OutputPaneObject(string name, string guid) { Name = name; Guid = guid; }

        public string Name { get; }

        public string Guid { get; }

        public void OutputString(string Text) { lock (_text) _text.Append(Text); }

        public TextDocument TextDocument => Automation.As<TextDocument>(new { StartPoint = Automation.As<TextPoint>(new Point(this, false)), EndPoint = Automation.As<TextPoint>(new Point(this, true)) });

        private sealed class Point
        {
            private readonly OutputPaneObject _pane;
            private readonly bool _atEnd;

            internal Point(OutputPaneObject pane, bool atEnd) { _pane = pane; _atEnd = atEnd; }

            public EditPoint CreateEditPoint() => Automation.As<EditPoint>(this);

            public string GetText(object PointOrCount)
            {
                string text;
                lock (_pane._text) text = _pane._text.ToString();
                int from = _atEnd ? text.Length : 0;
                int to = PointOrCount is int count ? from + count : Automation.TargetOf<Point>(PointOrCount)._atEnd ? text.Length : 0;
                return text.Substring(Math.Min(from, to), Math.Abs(to - from));
            }
        }
    }
}
