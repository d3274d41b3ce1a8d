using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using EnvDTE;
using GalviVo.Core.Ide;
using GalviVo.Ide;
using GalviVo.Ipc;
using GalviVo.UI;
using GalviVo.UI.ViewModels;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.StandIn;

namespace GalviVo.Examples.IdeHost
{
    /// <summary>
    /// Plays Visual Studio's part with the stand-in from stubs/: opens a solution, creates the
    /// start, and runs the steps it is given in order, in one process.
    /// </summary>
    /// <remarks>
    /// Steps: <c>tool NAME JSON</c> (prints the tool's result), <c>events FILE.jsonl</c> (delivers
    /// agent events to the chat and prints the transcript, with what each edit card opened), <c>break FILE LINE METHOD LOCALS-JSON</c>
    /// (the debugger stops there), <c>debug-output TEXT</c> (written to the Debug pane).
    /// </remarks>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: IdeHost SOLUTION.sln [tool NAME JSON | events FILE | break FILE LINE METHOD LOCALS | debug-output TEXT] ...");
                return 2;
            }
            using var host = VisualStudioHost.Open(Path.GetFullPath(args[0]));
            using var start = new GalviVoStart(host.Dte, host.Workspace);
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "tool":
                        string name = args[++i], json = args[++i];
                        var result = ThreadHelper.JoinableTaskFactory.Run(() => start.Tools.CallAsync(name, json, CancellationToken.None));
                        Console.WriteLine($"== {name}{(result.IsError ? " (error)" : string.Empty)}");
                        Console.WriteLine(result.Text);
                        break;
                    case "events":
                        Deliver(start.Chat, host, File.ReadAllLines(args[++i]));
                        break;
                    case "break":
                        string file = Path.GetFullPath(args[++i]);
                        int line = int.Parse(args[++i]);
                        string method = args[++i];
                        var locals = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(args[++i])
                            .ToDictionary(kv => kv.Key, kv => ToValue(kv.Value));
                        host.BreakAt(file, line, method, locals);
                        Console.WriteLine($"== stopped at {file}:{line} in {method}");
                        break;
                    case "debug-output":
                        host.WriteDebugOutput(args[++i]);
                        break;
                    default:
                        Console.Error.WriteLine("unknown step: " + args[i]);
                        return 2;
                }
            }
            return 0;
        }

        private static void Deliver(ChatViewModel chat, VisualStudioHost host, IEnumerable<string> lines)
        {
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            IDeliveryHost delivery = chat;
            foreach (string line in lines.Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                delivery.Deliver(JsonSerializer.Deserialize<AgentEventDto>(line, options));
            }
            Console.WriteLine("== transcript");
            foreach (ChatItemViewModel item in chat.Items)
            {
                Console.WriteLine($"[{item.GetType().Name.Replace("ItemViewModel", string.Empty)}] {item.CopyText}");
                if (item is EditItemViewModel edit)
                {
                    Comparison before = host.LastComparison;
                    edit.OpenDiffCommand.Execute(null);
                    var shown = host.LastComparison;
                    if (ReferenceEquals(shown, before))
                    {
                        // No old side could be rebuilt, so the start opened the file at the edit instead;
                        // a file it cannot read opens nothing, and the active document is an earlier one.
                        Document document = File.Exists(WorkspacePath.Absolute(edit.Path, Path.GetDirectoryName(host.SolutionFile))) ? host.Dte.ActiveDocument : null;
                        Console.WriteLine(document == null ? "  nothing opened" : $"  file opened: {document.FullName}:{((TextSelection)document.Selection).CurrentLine}");
                        continue;
                    }
                    Console.WriteLine($"  diff opened: {shown}");
                    // The lines where the rebuilt old side differs from the file as it is now.
                    string[] left = File.ReadAllLines(shown.LeftFile), right = File.ReadAllLines(shown.RightFile);
                    for (int n = 0; n < Math.Min(left.Length, right.Length); n++)
                    {
                        if (left[n] != right[n]) Console.WriteLine($"  line {n + 1}: - {left[n].Trim()}  + {right[n].Trim()}");
                    }
                }
            }
        }

        private static object ToValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Number: return value.TryGetInt32(out int n) ? (object)n : value.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.String: return value.GetString();
                case JsonValueKind.Array: return value.EnumerateArray().Select(ToValue).ToArray();
                default: return null;
            }
        }
    }
}
