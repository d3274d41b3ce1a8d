using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE80;
using GalviVo.Core.Ide;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;

namespace GalviVo.Ide
{
    public sealed partial class VsToolCatalog : IToolCatalog
    {
        private readonly DTE2 _dte;
        private readonly FileWriteJournal _writes;
        private readonly string _conversationId;
        private readonly Dictionary<string, Func<string, CancellationToken, Task<ToolResult>>> _tools;

        /// <param name="dte">Visual Studio's automation root.</param>
        /// <param name="workspace">The Roslyn view of the open solution; null when the language service is not loaded.</param>
        /// <param name="codeFixProviders">The C# code-fix providers apply_code_fix may run.</param>
        /// <param name="writes">The files the agent edited, for the staleness notes.</param>
        /// <param name="conversationId">Tags the breakpoints this conversation sets; null when unknown.</param>
        public VsToolCatalog(DTE2 dte, VisualStudioWorkspace workspace, IReadOnlyList<CodeFixProvider> codeFixProviders, FileWriteJournal writes, string conversationId)
        {
            _dte = dte;
            Workspace = workspace;
            CodeFixProviders = codeFixProviders;
            _writes = writes;
            _conversationId = conversationId;
            // One name per job. A tool that may run code in the debuggee is its own name, so a
            // permission rule can tell it apart from the read-only one.
            _tools = new Dictionary<string, Func<string, CancellationToken, Task<ToolResult>>>(StringComparer.Ordinal)
            {
                ["get_diagnostics"] = GetDiagnosticsAsync,
                ["build_solution"] = BuildSolutionAsync,
                ["run_tests"] = RunTestsAsync,
                ["open_file"] = OpenFileAsync,
                ["set_breakpoint"] = (a, ct) => SetBreakpointAsync(a, allowExpressions: true, ct),
                ["list_breakpoints"] = ListBreakpointsAsync,
                ["clear_breakpoints"] = ClearBreakpointsAsync,
                ["get_debug_output"] = GetDebugOutputAsync,
                ["evaluate_expressions"] = (a, ct) => EvaluateExpressionsAsync(a, allowSideEffects: false, ct),
                ["execute_expression"] = (a, ct) => EvaluateExpressionsAsync(a, allowSideEffects: true, ct),
                ["find_symbol"] = FindSymbolAsync,
                ["find_references"] = FindReferencesAsync,
                ["find_implementations"] = FindImplementationsAsync,
                ["rename_symbol"] = RenameSymbolAsync,
                ["apply_code_fix"] = ApplyCodeFixAsync,
            };
        }

        public async Task<ToolResult> CallAsync(string toolName, string argumentsJson, CancellationToken cancellationToken)
        {
            if (toolName == null || !_tools.TryGetValue(toolName, out var tool))
                return new ToolResult(true, Json.Object(("error", $"unknown tool '{toolName}'; the tools are: {string.Join(", ", _tools.Keys)}")));
            try
            {
                return await tool(argumentsJson, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // A tool that throws is logged and reported, so the agent always gets a result.
                ToolErrorLog.Write(toolName, ex);
                return new ToolResult(true, Json.Object(("error", $"{toolName} failed: {ex.Message}")));
            }
        }

        private VisualStudioWorkspace Workspace { get; }

        private IReadOnlyList<CodeFixProvider> CodeFixProviders { get; }

        /// <summary>Null members are left out, so an absent optional field does not reach the wire.</summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>Cap on symbols reported per query and on expressions evaluated per call.</summary>
        private const int MaxSymbolsReported = 10;

        /// <summary>Cap on a symbol's documentation summary.</summary>
        private const int MaxDocLength = 500;

        /// <summary>Cap on output text returned in one payload.</summary>
        private const int MaxOutputChars = 20000;

        /// <summary>The folder relative paths are measured from: the open solution's, else none.</summary>
        private string RelativePathRoot()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(RelativePathRoot));
            string solutionFile = _dte?.Solution?.FullName;
            return string.IsNullOrEmpty(solutionFile) ? null : Path.GetDirectoryName(solutionFile);
        }

        /// <summary>Tells one tool call's payload apart from another's.</summary>
        private static string NewRequestId() => Guid.NewGuid().ToString("N");

        /// <summary>"1 breakpoint", "2 breakpoints".</summary>
        private static string Plural(int count, string noun) => count + " " + noun + (count == 1 ? string.Empty : "s");

        /// <summary>Null for an empty or blank text, so the payload leaves it out.</summary>
        private static string Blank(string text) => string.IsNullOrWhiteSpace(text) ? null : text;
    }
}
