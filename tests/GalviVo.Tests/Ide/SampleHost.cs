using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using GalviVo.Core.Ide;
using GalviVo.Ide;
using GalviVo.Ipc;
using GalviVo.UI;
using Microsoft.VisualStudio.StandIn;
using Xunit;

namespace GalviVo.Tests.Ide
{
    /// <summary>Tests that open the Visual Studio stand-in: one at a time, as the host is process-wide.</summary>
    [CollectionDefinition(SampleHost.Collection, DisableParallelization = true)]
    public sealed class VisualStudioCollection
    {
    }

    /// <summary>
    /// A copy of tests/Sample opened in the Visual Studio stand-in on the test's thread, with the
    /// catalogue and chat the start makes.
    /// </summary>
    public sealed class SampleHost : IDisposable
    {
        public const string Collection = "Visual Studio stand-in";

        public SampleHost()
        {
            Root = Path.Combine(Path.GetTempPath(), "gv-sample-" + Guid.NewGuid().ToString("N"));
            Copy(SampleFolder(), Root);
            Host = VisualStudioHost.Open(Path.Combine(Root, "Sample.sln"));
            Start = new GalviVoStart(Host.Dte, Host.Workspace);
        }

        public string Root { get; }

        public VisualStudioHost Host { get; }

        public GalviVoStart Start { get; }

        /// <summary>Delivers one agent event to the start's chat.</summary>
        public void Deliver(AgentEventDto ev) => ((IDeliveryHost)Start.Chat).Deliver(ev);

        /// <summary>A file of the copy, by its path under the sample folder.</summary>
        public string PathOf(string relative) => Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));

        public ToolResult Call(string tool, string json) =>
            Host.JoinableTaskFactory.Run(() => Start.Tools.CallAsync(tool, json, CancellationToken.None));

        /// <summary>Calls the tool and parses its payload.</summary>
        public JsonElement CallJson(string tool, string json, out bool isError)
        {
            var result = Call(tool, json);
            isError = result.IsError;
            using var doc = JsonDocument.Parse(result.Text);
            return doc.RootElement.Clone();
        }

        public void Dispose()
        {
            Start.Dispose();
            Host.Dispose();
            try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
        }

        private static string SampleFolder([CallerFilePath] string here = "") =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "..", "Sample"));

        // Build output of an earlier run stays behind.
        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from).Where(d => !new[] { "bin", "obj" }.Contains(Path.GetFileName(d))))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
