using System;
using System.IO;

namespace GalviVo.Core.Ide
{
    /// <summary>
    /// One spelling for every path the agent names, so paths compare as strings: trimmed, made
    /// absolute against a root when relative, with "." and ".." folded and no trailing separator.
    /// </summary>
    public static class AgentPath
    {
        /// <summary>
        /// The canonical form of <paramref name="path"/>. A relative path stays relative when
        /// there is no root to measure it from; a path that cannot be parsed is returned trimmed.
        /// </summary>
        public static string Canonical(string path, string root = null)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            string trimmed = path.Trim().Trim('"');
            try
            {
                if (!Path.IsPathRooted(trimmed))
                {
                    if (string.IsNullOrWhiteSpace(root)) return trimmed;
                    trimmed = Path.Combine(root.Trim(), trimmed);
                }
                string full = Path.GetFullPath(trimmed);
                string rootOfFull = Path.GetPathRoot(full);
                // The volume root keeps its separator ("C:\", "/"); anything longer drops it.
                return full.Length > rootOfFull.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
            }
            catch (Exception)
            {
                return trimmed;
            }
        }

        /// <summary>Whether the path is absolute (and so can be opened without a root).</summary>
        public static bool IsRooted(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path.Trim());
        }
    }
}
