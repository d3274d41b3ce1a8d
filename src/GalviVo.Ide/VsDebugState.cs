/*
 * Reads Visual Studio's debugger through the DTE to say whether it is stopped, where and why, and
 * on which thread. Each public method must run on the UI thread. Each method catches exceptions
 * from the debugger and returns a plain answer instead: false, null, or a stop line without its
 * reason. DescribeStop joins the place it is given with the last break reason. For a breakpoint
 * hit, WhoseBreakpoint uses the breakpoint's tag to sort it into this conversation's, an earlier
 * agent conversation's, or the user's.
 */
using System;
using System.IO;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;

namespace GalviVo.Ide
{
    /// <summary>What Visual Studio's debugger says about the current stop. Main thread only.</summary>
    internal static class VsDebugState
    {
        public static bool IsInBreakMode(DTE2 dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IsInBreakMode));
            try
            {
                return dte?.Debugger?.CurrentMode == dbgDebugMode.dbgBreakMode;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>"Stopped at Shapes.cs:12, at a breakpoint set in this conversation."</summary>
        public static string DescribeStop(DTE2 dte, string file, int line, string conversationId)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(DescribeStop));
            // A place needs both a positive line and a file name, so a line of 0 reads "code
            // without source".
            string where = line > 0 && !string.IsNullOrEmpty(file) ? $"{Path.GetFileName(file)}:{line}" : "code without source";
            string why = null;
            try
            {
                // Any other reason leaves why null, so the sentence ends after the place, as in
                // "Stopped at Shapes.cs:12."
                switch (dte.Debugger.LastBreakReason)
                {
                    case dbgEventReason.dbgEventReasonBreakpoint:
                        why = WhoseBreakpoint(dte.Debugger.BreakpointLastHit, conversationId);
                        break;
                    case dbgEventReason.dbgEventReasonExceptionThrown:
                    case dbgEventReason.dbgEventReasonExceptionNotHandled:
                        why = "on an exception";
                        break;
                    case dbgEventReason.dbgEventReasonStep:
                        why = "after a step";
                        break;
                    case dbgEventReason.dbgEventReasonUserBreak:
                        why = "paused by the user";
                        break;
                }
            }
            catch (Exception)
            {
                // The reason is extra; the place is still worth reporting.
            }
            return "Stopped at " + where + (why == null ? "." : ", " + why + ".");
        }

        /// <summary>The stopped thread's name, or "thread 42" when it has none; null when there is no thread.</summary>
        public static string ThreadName(DTE2 dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ThreadName));
            try
            {
                var thread = dte?.Debugger?.CurrentThread;
                // An unnamed thread with ID 42 gives "thread 42".
                return thread == null ? null : string.IsNullOrWhiteSpace(thread.Name) ? "thread " + thread.ID : thread.Name;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string WhoseBreakpoint(Breakpoint breakpoint, string conversationId)
        {
            if (breakpoint == null) return "at a breakpoint";
            string tag = null;
            // If the tag cannot be read, it stays null instead of failing the whole description.
            try { tag = (breakpoint as Breakpoint2)?.Tag; } catch (Exception) { }
            // The order matters: this conversation is checked before any agent tag, and anything
            // else is the user's.
            return GalviVo.Core.Ide.Breakpoints.IsFromConversation(tag, conversationId) ? "at a breakpoint set in this conversation"
                : GalviVo.Core.Ide.Breakpoints.IsAgentTag(tag) ? "at a breakpoint the agent set in an earlier conversation"
                : "at the user's breakpoint";
        }
    }
}
