using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace GalviVo.Ide
{
    /// <summary>How a solution update (build, rebuild or clean) ended, as the build manager reported it.</summary>
    internal sealed record SolutionUpdateOutcome(bool Succeeded, bool Cancelled);

    /// <summary>
    /// Witnesses one solution update through the build manager's events: advised before the update
    /// starts, it completes when UpdateSolution_Done arrives. Advised and disposed on the UI thread.
    /// </summary>
    internal sealed class SolutionUpdateWaiter : IVsUpdateSolutionEvents2, IDisposable
    {
        private const int S_OK = 0;

        private readonly IVsSolutionBuildManager2 _manager;
        private readonly TaskCompletionSource<SolutionUpdateOutcome> _done = new TaskCompletionSource<SolutionUpdateOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        private uint _cookie;
        private bool _cancelled;

        private SolutionUpdateWaiter(IVsSolutionBuildManager2 manager)
        {
            _manager = manager;
        }

        /// <summary>Completes with the outcome of the first update that ends after the advise.</summary>
        public Task<SolutionUpdateOutcome> Completed => _done.Task;

        /// <summary>Whether the build manager reported the update's start (UpdateSolution_Begin).</summary>
        public bool Started { get; private set; }

        /// <summary>A waiter listening to the build manager, or null when the service or the advise is unavailable.</summary>
        public static SolutionUpdateWaiter TryAdvise()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryAdvise));
            if (!(ServiceProvider.GlobalProvider.GetService(typeof(SVsSolutionBuildManager)) is IVsSolutionBuildManager2 manager)) return null;
            var waiter = new SolutionUpdateWaiter(manager);
            try
            {
                if (manager.AdviseUpdateSolutionEvents(waiter, out waiter._cookie) < 0) return null;
            }
            catch (Exception)
            {
                return null;
            }
            return waiter;
        }

        public void Dispose()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Dispose));
            if (_cookie == 0) return;
            try { _manager.UnadviseUpdateSolutionEvents(_cookie); } catch (Exception) { }
            _cookie = 0;
        }

        public int UpdateSolution_Begin(ref int pfCancelUpdate)
        {
            Started = true;
            return S_OK;
        }

        public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
        {
            _done.TrySetResult(new SolutionUpdateOutcome(fSucceeded != 0, _cancelled || fCancelCommand != 0));
            return S_OK;
        }

        public int UpdateSolution_StartUpdate(ref int pfCancelUpdate) => S_OK;

        // A cancelled update still ends with UpdateSolution_Done, which reports it.
        public int UpdateSolution_Cancel()
        {
            _cancelled = true;
            return S_OK;
        }

        public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy) => S_OK;

        public int UpdateProjectCfg_Begin(IVsHierarchy pHierProj, IVsCfg pCfgProj, IVsCfg pCfgSln, uint dwAction, ref int pfCancel) => S_OK;

        public int UpdateProjectCfg_Done(IVsHierarchy pHierProj, IVsCfg pCfgProj, IVsCfg pCfgSln, uint dwAction, int fSuccess, int fCancel) => S_OK;
    }
}
