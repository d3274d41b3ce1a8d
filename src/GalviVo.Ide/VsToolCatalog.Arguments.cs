using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using EnvDTE80;
using GalviVo.Core.Ide;

namespace GalviVo.Ide
{
    public sealed partial class VsToolCatalog : IToolCatalog
    {
        // ------------------------------ arguments -------------------------------
        // Each reader throws JsonException for text that is not a JSON object or for a value of
        // the wrong kind; the tools answer that with "arguments were not valid JSON".

        /// <summary>The named argument, or false when there are no arguments or it is absent or null.</summary>
        private static bool TryReadArgument(string argumentsJson, string name, out JsonElement value)
        {
            value = default;
            if (string.IsNullOrWhiteSpace(argumentsJson)) return false;
            using var doc = JsonDocument.Parse(argumentsJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new JsonException("the arguments must be a JSON object");
            if (!doc.RootElement.TryGetProperty(name, out var found) || found.ValueKind == JsonValueKind.Null) return false;
            value = found.Clone();
            return true;
        }

        /// <summary>A string argument, trimmed; null when absent or blank.</summary>
        private static string ReadOptionalString(string argumentsJson, string name)
        {
            if (!TryReadArgument(argumentsJson, name, out var value)) return null;
            if (value.ValueKind != JsonValueKind.String) throw new JsonException($"'{name}' must be a string");
            return Blank(value.GetString())?.Trim();
        }

        private static int? ReadOptionalInt(string argumentsJson, string name)
        {
            if (!TryReadArgument(argumentsJson, name, out var value)) return null;
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int number))
                throw new JsonException($"'{name}' must be a whole number");
            return number;
        }

        /// <summary>A list of strings (one string counts as a list of one), blank entries dropped; null when absent.</summary>
        private static List<string> ReadStringArray(string argumentsJson, string name)
        {
            if (!TryReadArgument(argumentsJson, name, out var value)) return null;
            var items = value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToList() : new List<JsonElement> { value };
            if (items.Any(item => item.ValueKind != JsonValueKind.String))
                throw new JsonException($"'{name}' must be a string or a list of strings");
            return items.Select(item => item.GetString().Trim()).Where(text => text.Length > 0).ToList();
        }

        /// <summary>
        /// set_breakpoint's specs: the list under 'breakpoints'.
        /// Missing fields stay empty for <see cref="Breakpoints.Prepare"/> to refuse.
        /// </summary>
        private static List<BreakpointSpec> ReadBreakpointSpecs(string argumentsJson)
        {
            var items = TryReadArgument(argumentsJson, "breakpoints", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.Object ? item.GetRawText() : null).ToList()
                : new List<string>();
            return items.Select(raw => raw == null ? null : new BreakpointSpec
            {
                File = ReadOptionalString(raw, "file"),
                Line = ReadOptionalInt(raw, "line") ?? 0,
                Condition = ReadOptionalString(raw, "condition"),
                HitCount = ReadOptionalInt(raw, "hitCount"),
                PrintMessage = ReadOptionalString(raw, "printMessage"),
                Reason = ReadOptionalString(raw, "reason"),
            }).ToList();
        }

        // ----------------------------- breakpoints ------------------------------

        /// <summary>The file a list or clear is limited to, canonical and measured from the solution; null for every file.</summary>
        private string ResolveFileFilter(string fileFilter)
        {
            return fileFilter == null ? null : AgentPath.Canonical(fileFilter, RelativePathRoot());
        }

        /// <summary>Reads what list and clear need of a breakpoint; false when Visual Studio cannot say.</summary>
        private static bool TryDescribe(EnvDTE.Breakpoint breakpoint, out BreakpointFacts facts)
        {
            facts = default;
            try
            {
                facts = new BreakpointFacts
                {
                    File = breakpoint.File,
                    Line = breakpoint.FileLine,
                    Enabled = breakpoint.Enabled,
                    Condition = breakpoint.Condition,
                    HitCount = breakpoint.HitCountTarget,
                };
                if (breakpoint is Breakpoint2 extended)
                {
                    facts.Message = extended.Message;
                    // An unreadable tag counts as none: the breakpoint is then the user's.
                    try { facts.Tag = extended.Tag; } catch (Exception) { }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>"3 breakpoints: 2 set by the agent (1 in this conversation)."</summary>
        private static string SummariseListing(int count, int agentCount, int fromThisConversation, bool filtered)
        {
            string where = filtered ? " in this file" : string.Empty;
            if (count == 0) return "No breakpoints are set" + where + ".";
            string whose = agentCount == 0
                ? "none set by the agent"
                : $"{agentCount} set by the agent ({fromThisConversation} in this conversation)";
            return $"{Plural(count, "breakpoint")}{where}: {whose}.";
        }
    }
}
