/*
 * Holds the outcome of a path lookup as one found path, a list of ambiguous candidates, or
 * nothing, built only through the internal factories and the shared None instance.
 */
using System.Collections.Generic;

namespace GalviVo.Core.Ide
{
    /// <summary>
    /// The result of resolving a path: a single match, several ambiguous matches, or none.
    /// </summary>
    public sealed class PathResolution
    {
        /// <summary>
        /// Shared by None and Found so both report zero ambiguous matches.
        /// </summary>
        private static readonly string[] NoPaths = new string[0];

        internal static readonly PathResolution None = new PathResolution(null, NoPaths);

        private PathResolution(string path, IReadOnlyList<string> ambiguousMatches)
        {
            Path = path;
            AmbiguousMatches = ambiguousMatches;
        }

        internal static PathResolution Found(string path) => new PathResolution(path, NoPaths);

        /// <summary>
        /// Given an empty list, this behaves exactly like None.
        /// </summary>
        internal static PathResolution Ambiguous(IReadOnlyList<string> matches) => new PathResolution(null, matches);

        public string Path { get; }

        public IReadOnlyList<string> AmbiguousMatches { get; }

        public bool IsMatch => Path != null;

        public bool IsAmbiguous => AmbiguousMatches.Count > 0;
    }
}
