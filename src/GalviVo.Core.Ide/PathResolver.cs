using System;
using System.Collections.Generic;
using System.Linq;

namespace GalviVo.Core.Ide
{
    /// <summary>Finds the file a path or path fragment names among the solution's files.</summary>
    public static class PathResolver
    {
        private static readonly char[] Separators = { '/', '\\' };

        /// <summary>
        /// An absolute path matches only itself; a fragment matches every candidate whose last
        /// path segments are the fragment's segments ("Models/User.cs" matches
        /// "C:\src\App\Models\User.cs" but not "C:\src\App\OldModels\User.cs"), ignoring case and
        /// either separator. One match is Found, several are Ambiguous, none is None.
        /// </summary>
        public static PathResolution Resolve(string fragment, IEnumerable<string> candidates)
        {
            if (string.IsNullOrWhiteSpace(fragment) || candidates == null) return PathResolution.None;
            bool rooted = AgentPath.IsRooted(fragment);
            string wantedPath = AgentPath.Canonical(fragment);
            string[] wanted = Segments(fragment);
            if (!rooted && wanted.Length == 0) return PathResolution.None;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var matches = candidates.Where(c => !string.IsNullOrWhiteSpace(c)
                && (rooted ? string.Equals(AgentPath.Canonical(c), wantedPath, StringComparison.OrdinalIgnoreCase) : EndsWith(Segments(c), wanted))
                && seen.Add(AgentPath.Canonical(c))).ToList();
            return matches.Count == 1 ? PathResolution.Found(matches[0])
                : matches.Count > 1 ? PathResolution.Ambiguous(matches)
                : PathResolution.None;
        }

        // "." segments and doubled separators carry no name, so "./Models//User.cs" is "Models/User.cs".
        private static string[] Segments(string path)
        {
            return path.Trim().Trim('"').Split(Separators, StringSplitOptions.RemoveEmptyEntries).Where(s => s != ".").ToArray();
        }

        private static bool EndsWith(string[] path, string[] tail)
        {
            if (tail.Length > path.Length) return false;
            int offset = path.Length - tail.Length;
            for (int i = 0; i < tail.Length; i++)
            {
                if (!string.Equals(path[offset + i], tail[i], StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }
    }
}
