namespace GalviVo.Core.Ide
{
    /// <summary>How serious a diagnostic is, least to most; filters keep what is at or above a minimum.</summary>
    public enum DiagnosticSeverity
    {
        Hidden = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
    }

    /// <summary>One diagnostic as the tools report it, whichever source (compiler, analyzer, Error List, build) found it.</summary>
    public sealed class ToolDiagnostic
    {
        public DiagnosticSeverity Severity { get; set; }

        /// <summary>Where it came from, e.g. "compiler", "analyzer", "errorList", "build".</summary>
        public string Source { get; set; }

        public string ProjectName { get; set; }

        public string File { get; set; }

        /// <summary>One-based; 0 when the entry has no position.</summary>
        public int Line { get; set; }

        /// <summary>One-based; 0 when the entry has no position.</summary>
        public int Column { get; set; }

        /// <summary>The diagnostic id, e.g. "CS0168".</summary>
        public string Code { get; set; }

        public string Message { get; set; }
    }
}
