using System;
using System.Globalization;
using System.IO;

namespace GalviVo.Core.Ide
{
    /// <summary>Appends a line to a diagnostic log file. Best effort: a log that cannot be written is skipped.</summary>
    public static class DiagnosticLog
    {
        private static readonly object Gate = new object();

        /// <summary>Appends the line, stamped with the UTC time, creating the file and its folder as needed.</summary>
        public static void AppendLine(string path, string line)
        {
            try
            {
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder)) System.IO.Directory.CreateDirectory(folder);
                string stamped = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "Z " + line + Environment.NewLine;
                lock (Gate) File.AppendAllText(path, stamped);
            }
            catch (Exception)
            {
                // A log must never fail the tool that writes it.
            }
        }
    }

    /// <summary>Tool failures that were handled but are worth a look, in the user's local app data.</summary>
    public static class ToolErrorLog
    {
        /// <summary>The folder of GalviVo's logs (created on the first write).</summary>
        public static string Directory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalviVo", "logs");

        /// <summary>Appends the tool's name and the exception (with its inner exceptions) to tool-errors.log.</summary>
        public static void Write(string tool, Exception ex)
        {
            DiagnosticLog.AppendLine(Path.Combine(Directory, "tool-errors.log"), "[" + tool + "] " + ex);
        }
    }

    /// <summary>run_tests' trace of what it classified and ran, in run-tests.log beside the tool errors.</summary>
    public static class TestRunDebugLog
    {
        public static void Write(string line)
        {
            DiagnosticLog.AppendLine(Path.Combine(ToolErrorLog.Directory, "run-tests.log"), line);
        }
    }
}
