using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalviVo.Core.Ide
{
    /// <summary>
    /// One per collection of diagnostics: Roslyn's own entries are recorded first with
    /// <see cref="TryAdd"/>, and an Error List entry at the same file, line, column and code is
    /// then dropped by <see cref="TryAddErrorList"/>, so each problem is counted once.
    /// </summary>
    public sealed class DiagnosticDeduper
    {
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _places = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Records a diagnostic Roslyn reported (one-based line and column, as the Error List gives them); false when already recorded.</summary>
        public bool TryAdd(string file, int line, int column, string code)
        {
            _places.Add(Place(file, line, column));
            return _seen.Add(Place(file, line, column) + "|" + (code ?? string.Empty).Trim());
        }

        /// <summary>Records an Error List entry; false when Roslyn (or the list itself) already gave it.</summary>
        /// <remarks>The Error List's items carry no code, so a codeless entry matches whatever stands at its place.</remarks>
        public bool TryAddErrorList(string file, int line, int column, string code)
        {
            return string.IsNullOrWhiteSpace(code) ? _places.Add(Place(file, line, column)) : TryAdd(file, line, column, code);
        }

        // Files compare in canonical form and, like codes, without regard to case ("cs0168" is CS0168).
        private static string Place(string file, int line, int column)
        {
            string path = string.IsNullOrWhiteSpace(file) ? string.Empty : AgentPath.Canonical(file);
            return path + "|" + line.ToString(CultureInfo.InvariantCulture) + "|" + column.ToString(CultureInfo.InvariantCulture);
        }
    }
}
