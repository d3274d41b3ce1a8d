using System;
using System.Collections.Generic;
using System.Linq;

namespace GalviVo.Core.Ide
{
    /// <summary>
    /// The files the agent wrote in this session, in canonical form: the chat notes each edit,
    /// and the build's staleness probe reads them back.
    /// </summary>
    public sealed class FileWriteJournal
    {
        private readonly object _gate = new object();
        private readonly List<string> _paths = new List<string>();

        /// <summary>Records a written file; a repeat write keeps its first place.</summary>
        public void NoteFileWritten(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            string canonical = AgentPath.Canonical(path);
            lock (_gate)
            {
                if (!_paths.Contains(canonical, StringComparer.OrdinalIgnoreCase)) _paths.Add(canonical);
            }
        }

        /// <summary>The written files so far, oldest first.</summary>
        public IReadOnlyList<string> Snapshot()
        {
            lock (_gate) return _paths.ToList();
        }
    }
}
