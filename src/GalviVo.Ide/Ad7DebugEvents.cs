using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace GalviVo.Ide
{
    /// <summary>
    /// Listens to the debugger's AD7 events for the thread it last stopped on: the frames the
    /// evaluator reads are that thread's. Registered once by the start, through <see cref="Advise"/>.
    /// </summary>
    [ComVisible(true)]
    public sealed class Ad7DebugEvents : IDebugEventCallback2
    {
        private static int _stopCount;

        private Ad7DebugEvents()
        {
        }

        /// <summary>Stops seen since Visual Studio started, so a caller can tell one stop from the next.</summary>
        public static int StopCount => _stopCount;

        /// <summary>The thread of the last stopping event; null before the first stop and after the program ends.</summary>
        internal static IDebugThread2 StoppedThread { get; private set; }

        /// <summary>Registers a listener with Visual Studio's debugger (SVsShellDebugger); disposing it unregisters it.</summary>
        public static IDisposable Advise(IServiceProvider services)
        {
            var debugger = services.GetService(typeof(SVsShellDebugger)) as IVsDebugger
                ?? throw new InvalidOperationException("Visual Studio's debugger service (SVsShellDebugger) is not available.");
            var listener = new Ad7DebugEvents();
            int hr = debugger.AdviseDebugEventCallback(listener);
            if (hr < 0) throw new InvalidOperationException($"the debugger refused the event listener (0x{hr:X8}).");
            return new Registration(debugger, listener);
        }

        public int Event(IDebugEngine2 pEngine, IDebugProcess2 pProcess, IDebugProgram2 pProgram, IDebugThread2 pThread, IDebugEvent2 pEvent, ref Guid riidEvent, uint dwAttrib)
        {
            if ((dwAttrib & (uint)enum_EVENTATTRIBUTES.EVENT_STOPPING) != 0 && pThread != null)
            {
                StoppedThread = pThread;
                Interlocked.Increment(ref _stopCount);
            }
            else if (pEvent is IDebugProgramDestroyEvent2)
            {
                StoppedThread = null;
            }
            return 0;
        }

        private sealed class Registration : IDisposable
        {
            private IVsDebugger _debugger;
            private readonly Ad7DebugEvents _listener;

            public Registration(IVsDebugger debugger, Ad7DebugEvents listener)
            {
                _debugger = debugger;
                _listener = listener;
            }

            public void Dispose()
            {
                _debugger?.UnadviseDebugEventCallback(_listener);
                _debugger = null;
                StoppedThread = null;
            }
        }
    }
}
