// Stands in for Visual Studio (the host): the part of its Shell API that GalviVo calls
// (Microsoft.VisualStudio.Shell.15.0 itself loads WPF, which Mono lacks). Everything here reads the
// host that VisualStudioHost.Open made current.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.StandIn;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>The host's main ("UI") thread and the factory that switches to it.</summary>
    public static class ThreadHelper
    {
        public static JoinableTaskFactory JoinableTaskFactory => VisualStudioHost.RequireCurrent().JoinableTaskFactory;

        /// <summary>Throws RPC_E_WRONG_THREAD off the main thread, as Visual Studio does.</summary>
        public static void ThrowIfNotOnUIThread([CallerMemberName] string callerMemberName = "")
        {
            if (!VisualStudioHost.RequireCurrent().JoinableTaskContext.IsOnMainThread)
                throw new COMException($"{callerMemberName} must be called on the UI thread.", unchecked((int)0x8001010E));
        }
    }

    /// <summary>The global service provider: answers the services the host offers.</summary>
    public sealed class ServiceProvider : IServiceProvider
    {
        private ServiceProvider() { }

        public static ServiceProvider GlobalProvider { get; } = new ServiceProvider();

        public object GetService(Type serviceType) => VisualStudioHost.Current?.GetService(serviceType);
    }
}

namespace Microsoft.VisualStudio
{
    public static class VSConstants
    {
        public static class OutputWindowPaneGuid
        {
            /// <summary>The Debug pane of the Output window.</summary>
            public static readonly Guid DebugPane_guid = new Guid("{FC076020-078A-11D1-A7DF-00A0C9110051}");
        }
    }
}
