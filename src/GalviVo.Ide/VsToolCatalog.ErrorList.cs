/*
 * Reads Error List entries on the main thread and appends those passing a severity floor and
 * further filters to a caller-supplied list. One method filters by project and labels entries
 * "build"; the other filters by file, optionally drops compiler codes, passes each entry through a
 * shared deduper and labels it "errorList".
 */
using System.Collections.Generic;
using System.Threading;
using GalviVo.Core.Ide;
using Microsoft.VisualStudio.Threading;

namespace GalviVo.Ide
{
    public sealed partial class VsToolCatalog : IToolCatalog
    {
        private async System.Threading.Tasks.Task ReadBuildTableAsync(string projectName, DiagnosticSeverity minSeverity, List<ToolDiagnostic> result, CancellationToken cancellationToken)
        {
            await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            foreach (var d in ReadErrorListTable(includeWarnings: true))
            {
                if (d.Severity < minSeverity) continue;
                // A null project name disables the project filter, so every entry at or above the
                // severity floor is kept.
                if (projectName != null && !MatchesErrorListProject(d.ProjectName, projectName)) continue;
                d.Source = "build";
                result.Add(d);
            }
        }

        private async System.Threading.Tasks.Task ReadErrorListTableAsync(DiagnosticSeverity minSeverity, string fileFilter, bool excludeCompilerCodes, DiagnosticDeduper deduper, List<ToolDiagnostic> result, CancellationToken cancellationToken)
        {
            await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            foreach (var d in ReadErrorListTable(includeWarnings: true))
            {
                if (d.Severity < minSeverity || !MatchesFileFilter(d.File, fileFilter)) continue;
                if (excludeCompilerCodes && IsCompilerCode(d.Code)) continue;
                d.Source = "errorList";
                // An entry is added only when the deduper accepts its file, line, column and code.
                if (deduper.TryAddErrorList(d.File, d.Line, d.Column, d.Code))
                    result.Add(d);
            }

            // Moves back to a thread-pool thread before returning, whereas ReadBuildTableAsync
            // completes still on the main thread.
            await System.Threading.Tasks.TaskScheduler.Default;
        }
    }
}
