using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalviVo.UI.ViewModels;

/// <summary>The card of a breakpoint tool's result: what it did, one row per breakpoint, and its notes.</summary>
public sealed class BreakpointCardItemViewModel : ChatItemViewModel
{
    public BreakpointCardItemViewModel(string action, string summary, bool isFailed, IReadOnlyList<BreakpointRowViewModel> rows, IReadOnlyList<string> notes)
    {
        Action = action;
        Summary = summary;
        IsFailed = isFailed;
        Rows = rows;
        Notes = notes;
    }

    /// <summary>set, list or clear.</summary>
    public string Action { get; }
    public string Summary { get; }

    /// <summary>Something failed and nothing was set.</summary>
    public bool IsFailed { get; }
    public IReadOnlyList<BreakpointRowViewModel> Rows { get; }
    public IReadOnlyList<string> Notes { get; }

    public override string CopyText =>
        string.Join("\n", new[] { Summary }.Concat(Rows.Select(r => $"{r.DisplayPath}:{r.Line}" + (string.IsNullOrEmpty(r.Status) ? "" : " " + r.Status))).Concat(Notes));
}

/// <summary>One breakpoint; the link opens its line.</summary>
public sealed class BreakpointRowViewModel : FileTargetViewModel
{
    public BreakpointRowViewModel(string file, int line, string root, Func<string, int, Task> openFile, string condition, string printMessage, string reason, string status, string error, bool setByAgent, bool? thisConversation)
        : base(file, line, root, openFile)
    {
        Condition = condition;
        PrintMessage = printMessage;
        Reason = reason;
        Status = status;
        Error = error;
        SetByAgent = setByAgent;
        ThisConversation = thisConversation;
    }

    public string Condition { get; }

    /// <summary>A tracepoint's message; it logs instead of stopping.</summary>
    public string PrintMessage { get; }

    /// <summary>Why the agent set it.</summary>
    public string Reason { get; }
    public string Status { get; }
    public string Error { get; }
    public bool SetByAgent { get; }

    /// <summary>Whether this conversation set it; <c>null</c> when the payload does not say.</summary>
    public bool? ThisConversation { get; }
}
