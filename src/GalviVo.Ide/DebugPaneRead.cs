namespace GalviVo.Ide
{
    /// <summary>What get_debug_output makes of a read of the Debug pane.</summary>
    internal enum DebugPaneOutcome
    {
        /// <summary>The pane's text was read (it may be empty).</summary>
        Read,
        /// <summary>There is no Debug pane: nothing was debugged yet in this session.</summary>
        NeverWritten,
        /// <summary>Visual Studio would not give the pane or its text.</summary>
        CouldNotRead,
    }

    /// <summary>One read of the Debug output pane: its text, or why there is none.</summary>
    internal sealed class DebugPaneRead
    {
        private DebugPaneRead(DebugPaneOutcome outcome, string summary, string detail = null, string text = "")
        {
            Outcome = outcome;
            Summary = summary;
            Detail = detail;
            Text = text;
        }

        public DebugPaneOutcome Outcome { get; }

        public string Summary { get; }

        /// <summary>What to do about it, when the pane was never written.</summary>
        public string Detail { get; }

        /// <summary>The pane's text with "\n" line ends; empty unless <see cref="Outcome"/> is Read.</summary>
        public string Text { get; }

        public static DebugPaneRead Read(string text) => new DebugPaneRead(DebugPaneOutcome.Read, null, text: text ?? string.Empty);

        public static DebugPaneRead NoOutputWindow(string reason) =>
            new DebugPaneRead(DebugPaneOutcome.CouldNotRead, "the Output window could not be reached" + Reason(reason));

        public static DebugPaneRead SearchFailed(string reason) =>
            new DebugPaneRead(DebugPaneOutcome.CouldNotRead, "the Output window's panes could not be searched for the Debug pane" + Reason(reason));

        public static DebugPaneRead NoDebugPane() =>
            new DebugPaneRead(DebugPaneOutcome.NeverWritten, "Nothing has been written to the Debug output yet: its pane appears once a debugging session starts.",
                "Start debugging (or ask the user to), then read the output again.");

        public static DebugPaneRead Unreadable(string reason) =>
            new DebugPaneRead(DebugPaneOutcome.CouldNotRead, "the Debug pane's text could not be read" + Reason(reason));

        private static string Reason(string reason) => string.IsNullOrWhiteSpace(reason) ? "." : ": " + reason;
    }
}
