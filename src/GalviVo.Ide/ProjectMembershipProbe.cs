using System;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace GalviVo.Ide
{
    /// <summary>Asks Visual Studio whether a file belongs to a project as it is loaded.</summary>
    internal static class ProjectMembershipProbe
    {
        /// <summary>
        /// True when a loaded project holds the file as an item, false when none does, null when
        /// Visual Studio could not be asked. Needs the UI thread.
        /// </summary>
        public static bool? IsInLoadedProject(IServiceProvider services, string path)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IsInLoadedProject));
            if (!(services?.GetService(typeof(SDTE)) is DTE dte) || dte.Solution == null) return null;
            try
            {
                return dte.Solution.FindProjectItem(path) != null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
