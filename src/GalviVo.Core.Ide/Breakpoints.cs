using System;
using System.Collections.Generic;
using System.IO;

namespace GalviVo.Core.Ide
{
    /// <summary>One breakpoint the agent asks for.</summary>
    public sealed class BreakpointSpec
    {
        public string File { get; set; }

        /// <summary>One-based.</summary>
        public int Line { get; set; }

        /// <summary>An expression that must be true for the stop, or null.</summary>
        public string Condition { get; set; }

        /// <summary>Stop only on exactly this hit, or null for every hit.</summary>
        public int? HitCount { get; set; }

        /// <summary>A tracepoint's message: logged instead of stopping, or null.</summary>
        public string PrintMessage { get; set; }

        /// <summary>Why the agent wants it (shown to the user).</summary>
        public string Reason { get; set; }
    }

    /// <summary>What to do about a breakpoint already set where one is asked for.</summary>
    public enum ExistingBreakpointAction
    {
        /// <summary>Nothing is there: place the new one.</summary>
        Place,
        /// <summary>The agent's own: remove it and place the new one.</summary>
        Replace,
        /// <summary>The user's: leave it and report a conflict.</summary>
        Refuse,
    }

    /// <summary>A validated batch: either an <see cref="Error"/> refusing all of it, or specs ready to place.</summary>
    public sealed class BreakpointBatch
    {
        internal BreakpointBatch(string error, IReadOnlyList<BreakpointSpec> specs, IReadOnlyList<string> notes)
        {
            Error = error;
            Specs = specs;
            Notes = notes;
        }

        public string Error { get; }

        /// <summary>The specs to place, with canonical absolute paths and blank texts as null.</summary>
        public IReadOnlyList<BreakpointSpec> Specs { get; }

        public IReadOnlyList<string> Notes { get; }
    }

    /// <summary>The rules of set, list and clear breakpoints: batch validation, the agent's tag and ownership.</summary>
    public static class Breakpoints
    {
        /// <summary>Every breakpoint the agent sets carries this tag, followed by ":" and the conversation id when known.</summary>
        private const string AgentTagPrefix = "GalviVo.agent";

        /// <summary>Compares breakpoint file keys: canonical paths, ignoring case.</summary>
        public static IEqualityComparer<string> KeyComparer { get; } = new FileKeyComparer();

        /// <summary>
        /// Checks the whole batch before anything is set: an error in any spec refuses all of them.
        /// Without <paramref name="allowExpressions"/>, conditions and messages that interpolate
        /// expressions are refused, since the debugger would evaluate them in the program.
        /// </summary>
        public static BreakpointBatch Prepare(IReadOnlyList<BreakpointSpec> specs, string root, bool allowExpressions)
        {
            if (specs == null || specs.Count == 0)
                return Refused("pass at least one breakpoint in 'breakpoints': an object with 'file' and 'line'.");

            var prepared = new List<BreakpointSpec>(specs.Count);
            var notes = new List<string>();
            var places = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < specs.Count; i++)
            {
                BreakpointSpec spec = specs[i];
                string which = specs.Count == 1 ? "the breakpoint" : $"breakpoint {i + 1}";
                if (spec == null || string.IsNullOrWhiteSpace(spec.File))
                    return Refused($"{which} has no 'file'; nothing was set.");
                string file = AgentPath.Canonical(spec.File, root);
                if (!AgentPath.IsRooted(file))
                    return Refused($"'{spec.File.Trim()}' ({which}) is a relative path and there is no working directory or solution to measure it from; pass an absolute path. Nothing was set.");
                if (spec.Line < 1)
                    return Refused($"{which} has line {spec.Line}; lines are numbered from 1. Nothing was set.");
                if (spec.HitCount is int hits && hits < 1)
                    return Refused($"{which} has hitCount {hits}; pass 1 or more (stop on that hit), or omit it to stop on every hit. Nothing was set.");
                if (!File.Exists(file))
                    return Refused($"file not found: {file} ({which}); nothing was set.");
                string condition = Blank(spec.Condition);
                string message = Blank(spec.PrintMessage);
                if (!allowExpressions && condition != null)
                    return Refused($"{which} has a condition, which the debugger evaluates as code in the program at every hit, and this tool does not run code in the program. Drop the condition (hitCount stops on a given hit) or use the tool that allows expressions. Nothing was set.");
                if (!allowExpressions && message != null && InterpolatesExpression(message))
                    return Refused($"{which} has a printMessage with '{{…}}', which the debugger evaluates as code in the program at every hit, and this tool does not run code in the program. Use plain text (escape a literal brace as '\\{{') or the tool that allows expressions. Nothing was set.");

                var ready = new BreakpointSpec { File = file, Line = spec.Line, Condition = condition, HitCount = spec.HitCount, PrintMessage = message, Reason = Blank(spec.Reason) };
                // A place given twice keeps its last request, as if the later one replaced the earlier.
                string place = file + "|" + spec.Line;
                if (places.TryGetValue(place, out int earlier))
                {
                    prepared[earlier] = ready;
                    notes.Add($"line {spec.Line} of {Path.GetFileName(file)} was given more than once; only the last request for it is set.");
                    continue;
                }
                places[place] = prepared.Count;
                prepared.Add(ready);
            }
            return new BreakpointBatch(null, prepared, notes);
        }

        /// <summary>The tag for breakpoints the agent sets in this conversation (no id part when it is unknown).</summary>
        public static string Tag(string conversationId)
        {
            return string.IsNullOrWhiteSpace(conversationId) ? AgentTagPrefix : AgentTagPrefix + ":" + conversationId.Trim();
        }

        /// <summary>Whether the tag marks a breakpoint the agent set (in any conversation).</summary>
        public static bool IsAgentTag(string tag)
        {
            return tag != null && (tag == AgentTagPrefix || tag.StartsWith(AgentTagPrefix + ":", StringComparison.Ordinal));
        }

        /// <summary>Whether the agent set it in this conversation; never when the conversation is unknown.</summary>
        public static bool IsFromConversation(string tag, string conversationId)
        {
            return !string.IsNullOrWhiteSpace(conversationId) && IsAgentTag(tag) && tag == Tag(conversationId);
        }

        /// <summary>The agent's own breakpoint is replaced, the user's is refused, an empty place is just used.</summary>
        public static ExistingBreakpointAction Decide(bool exists, bool mine)
        {
            return !exists ? ExistingBreakpointAction.Place : mine ? ExistingBreakpointAction.Replace : ExistingBreakpointAction.Refuse;
        }

        private static BreakpointBatch Refused(string error)
        {
            return new BreakpointBatch(error, Array.Empty<BreakpointSpec>(), Array.Empty<string>());
        }

        private static string Blank(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        // Visual Studio's tracepoint messages evaluate "{expression}"; "\{" is a literal brace.
        private static bool InterpolatesExpression(string message)
        {
            for (int i = 0; i < message.Length; i++)
            {
                if (message[i] == '\\') i++;
                else if (message[i] == '{') return true;
            }
            return false;
        }

        private sealed class FileKeyComparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y)
            {
                return string.Equals(Key(x), Key(y), StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(string obj)
            {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(Key(obj) ?? string.Empty);
            }

            private static string Key(string file)
            {
                return string.IsNullOrWhiteSpace(file) ? file : AgentPath.Canonical(file);
            }
        }
    }
}
