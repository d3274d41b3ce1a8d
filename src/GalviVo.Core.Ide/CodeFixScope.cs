using System;

namespace GalviVo.Core.Ide
{
    /// <summary>How far apply_code_fix reaches: the fix at one line, or every occurrence in the document.</summary>
    public enum CodeFixScope
    {
        Line,
        Document,
    }

    /// <summary>Reads and checks apply_code_fix's 'scope' argument.</summary>
    public static class CodeFixScopes
    {
        /// <summary>"line" or "document" in any case; no scope at all means Line.</summary>
        public static bool TryParse(string text, out CodeFixScope scope, out string error)
        {
            scope = CodeFixScope.Line;
            error = null;
            if (string.IsNullOrWhiteSpace(text)) return true;
            string trimmed = text.Trim();
            if (string.Equals(trimmed, "line", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(trimmed, "document", StringComparison.OrdinalIgnoreCase))
            {
                scope = CodeFixScope.Document;
                return true;
            }
            error = $"unknown scope '{trimmed}' — use 'line' (default: one fix on the given line) or 'document' (the same fix for every occurrence of 'diagnosticId' in the file).";
            return false;
        }

        /// <summary>
        /// Why the arguments do not fit the scope, or null: a line fix needs a line (1 or more); a
        /// document fix needs the diagnostic id whose fix it repeats (its line is optional).
        /// </summary>
        public static string Validate(CodeFixScope scope, int line, string diagnosticId)
        {
            if (scope == CodeFixScope.Line && line < 1)
                return line == 0
                    ? "the 'line' argument is required for scope 'line' (lines are numbered from 1); to fix a diagnostic throughout the file, pass scope 'document' with its 'diagnosticId'."
                    : $"line {line} is not a line; lines are numbered from 1.";
            if (scope == CodeFixScope.Document && string.IsNullOrWhiteSpace(diagnosticId))
                return "scope 'document' needs a 'diagnosticId' (e.g. \"CS0168\") naming the diagnostic whose fix is repeated across the file.";
            return null;
        }
    }
}
