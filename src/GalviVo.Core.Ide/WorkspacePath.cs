using System;
using System.IO;

namespace GalviVo.Core.Ide
{
    /// <summary>Paths measured against the workspace root (the solution's folder).</summary>
    public static class WorkspacePath
    {
        /// <summary>Whether <paramref name="path"/> is the root itself or lies below it.</summary>
        public static bool IsUnderRoot(string path, string root)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
            string p = AgentPath.Canonical(path, root);
            string r = AgentPath.Canonical(root);
            if (string.Equals(p, r, StringComparison.OrdinalIgnoreCase)) return true;
            // The separator check keeps "C:\src2\a.cs" from counting as under "C:\src".
            string prefix = r.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? r : r + Path.DirectorySeparatorChar;
            return p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The path as shown to the user: relative to the root when under it, else as given.</summary>
        public static string Relative(string path, string root)
        {
            if (!IsUnderRoot(path, root)) return path;
            string p = AgentPath.Canonical(path, root);
            string r = AgentPath.Canonical(root);
            return p.Length <= r.Length ? p : p.Substring(r.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>The absolute path: a relative path anchored at the root, when there is one.</summary>
        public static string Absolute(string path, string root)
        {
            return AgentPath.Canonical(path, root);
        }
    }
}
