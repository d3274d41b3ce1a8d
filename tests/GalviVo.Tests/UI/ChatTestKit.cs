using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using GalviVo.Core.Ide;
using GalviVo.Ipc;
using GalviVo.UI;
using GalviVo.UI.ViewModels;
using Xunit;

namespace GalviVo.Tests.UI
{
    /// <summary>A chat over recording openers, fed agent events as JSON lines through IDeliveryHost.</summary>
    internal sealed class ChatTestKit
    {
        // The wire is camelCase: the Web defaults (camelCase names, case-insensitive matching).
        private static readonly JsonSerializerOptions Wire = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        public readonly List<string> Opened = new List<string>();
        public readonly FileWriteJournal Journal = new FileWriteJournal();
        public readonly ChatViewModel Chat;

        public ChatTestKit(bool withOpenFileAtDiff = true)
        {
            Chat = new ChatViewModel(Journal, "/w",
                (p, o, n, l) => RecordAsync($"diff {p} {o}>{n} {l}"),
                (p, l) => RecordAsync($"file {p} {l}"),
                withOpenFileAtDiff ? (p, o, n, l) => RecordAsync($"at {p} {o}>{n} {l}") : null);
        }

        public T At<T>(int index) => Assert.IsType<T>(Chat.Items[index]);

        private Task RecordAsync(string call)
        {
            Opened.Add(call);
            return Task.CompletedTask;
        }

        /// <summary>Each line is "type {fields}", the fields JSON with ' for " and ` for an escaped quote.</summary>
        public ChatTestKit Send(params string[] lines)
        {
            IDeliveryHost host = Chat;
            foreach (string line in lines)
            {
                int space = (line + " ").IndexOf(' ');
                string fields = space < line.Length ? "," + line.Substring(space + 2) : "}";
                string json = "{'type':'" + line.Substring(0, space) + "'" + fields;
                host.Deliver(JsonSerializer.Deserialize<AgentEventDto>(json.Replace("`", "\\\"").Replace('\'', '"'), Wire));
            }
            return this;
        }
    }
}
