using System;

namespace GalviVo.Core.Ide
{
    /// <summary>
    /// The IDE's MCP server as the user sees it.
    ///
    /// Clients surface a connected server's tools either as
    /// <c>mcp__&lt;server&gt;__&lt;tool&gt;</c> or as <c>@&lt;server&gt;/&lt;tool&gt;</c>,
    /// and the server name may be spelled with hyphens or underscores. Both
    /// spellings are recognised here.
    /// </summary>
    public static class IdeMcpServer
    {
        /// <summary>
        /// The hyphenated spelling is canonical. Every rule and display name built here uses it.
        /// </summary>
        public const string Name = "galvivo";

        /// <summary>
        /// Whether a server name — either spelling — is this session's IDE server.
        /// </summary>
        public static bool IsOurServer(string server) =>
            string.Equals(server.Replace('_', '-'), Name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The bare galvivo tool a client-namespaced name refers to, or
        /// <see langword="false"/> when the name is not galvivo's.
        /// </summary>
        public static bool TryResolveLocalTool(string toolName, out string localName)
        {
            localName = string.Empty;
            if (string.IsNullOrWhiteSpace(toolName))
            {
                return false;
            }

            var name = toolName.Trim();
            if (name.StartsWith("mcp__", StringComparison.Ordinal))
            {
                // Example: "mcp__galvivo__propose_edit" resolves to "propose_edit".
                return TrySplit(name["mcp__".Length..], "__", out localName);
            }
            if (name.StartsWith("@", StringComparison.Ordinal))
            {
                return TrySplit(name[1..], "/", out localName);
            }
            return false;
        }

        /// <summary>
        /// Splits any namespaced tool name <c>mcp__&lt;server&gt;__&lt;tool&gt;</c> (or
        /// <c>@&lt;server&gt;/&lt;tool&gt;</c>) into its server and tool, for any connected server.
        /// </summary>
        public static bool TryParseNamespacedTool(string toolName, out string server, out string tool)
        {
            server = string.Empty;
            tool = string.Empty;
            var name = toolName?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            string? rest;
            string delimiter;
            if (name.StartsWith("mcp__", StringComparison.Ordinal))
            {
                rest = name["mcp__".Length..];
                delimiter = "__";
            }
            else if (name.StartsWith("@", StringComparison.Ordinal))
            {
                rest = name[1..];
                delimiter = "/";
            }
            else
            {
                return false;
            }

            // Splitting at the last delimiter keeps any delimiter inside the server name:
            // "mcp__a__b__c" gives server "a__b" and tool "c".
            var split = rest.LastIndexOf(delimiter, StringComparison.Ordinal);
            // This rejects an empty server and an empty tool, such as "@/x" or "@x/".
            if (split <= 0 || split + delimiter.Length >= rest.Length)
            {
                return false;
            }

            server = rest[..split];
            tool = rest[(split + delimiter.Length)..];
            return true;
        }

        /// <summary>
        /// Normalises a tool name to the <c>&lt;server&gt;/&lt;tool&gt;</c> form, with this
        /// server in its hyphenated spelling. A bare tool name is taken as this server's;
        /// a name holding more than one '/', a `__`, or a leading '@' that is not a
        /// namespaced tool is refused.
        /// </summary>
        public static bool TryNormalizeToolRule(string? toolName, out string rule)
        {
            rule = string.Empty;
            var name = toolName?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Namespaced spellings are tried first, so "@x/y" becomes "x/y" here rather than being
            // refused below as a leading '@'.
            if (TryDisplayName(name, out var displayName))
            {
                rule = displayName;
                return true;
            }

            var separator = name.IndexOf('/');
            if (separator > 0
                && separator + 1 < name.Length
                && name.IndexOf('/', separator + 1) < 0)
            {
                var server = name[..separator];
                // Only this server is respelled: "galvivo/edit" becomes "galvivo/edit",
                // while other servers stay as typed.
                rule = (IsOurServer(server) ? Name : server) + "/" + name[(separator + 1)..];
                return true;
            }

            // Names reaching here with a '/' have it leading, trailing or repeated.
            if (name.IndexOf('/') >= 0
                || name.IndexOf("__", StringComparison.Ordinal) >= 0
                || name.StartsWith("@", StringComparison.Ordinal))
            {
                return false;
            }

            rule = Name + "/" + name;
            return true;
        }

        /// <summary>
        /// The <c>&lt;server&gt;/&lt;tool&gt;</c> form a user reads, from either client's namespaced spelling.
        /// </summary>
        public static bool TryDisplayName(string? toolName, out string displayName)
        {
            displayName = string.Empty;
            // This server is tried first so its name comes out hyphenated; the generic parse below
            // would keep the client's spelling. Both callees accept null.
            if (TryResolveLocalTool(toolName!, out var local))
            {
                displayName = $"{Name}/{local}";
                return true;
            }
            if (TryParseNamespacedTool(toolName!, out var server, out var tool))
            {
                displayName = $"{server}/{tool}";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Whether a canonical <c>&lt;server&gt;/&lt;tool&gt;</c> rule and a namespaced tool
        /// name — <c>mcp__galvivo__propose_edit</c> or <c>@galvivo/propose_edit</c>,
        /// with the server in either spelling — refer to the same tool.
        /// </summary>
        public static bool NamesSameTool(string canonicalRule, string toolName)
        {
            var name = toolName?.Trim();
            if (string.IsNullOrEmpty(canonicalRule) || string.IsNullOrEmpty(name))
            {
                return false;
            }

            var slash = canonicalRule.IndexOf('/');
            if (slash <= 0 || slash + 1 >= canonicalRule.Length)
            {
                return false;
            }

            var tool = canonicalRule[(slash + 1)..];
            // Only a hyphen-to-underscore variant is tried, so the rule must use hyphens to match
            // names spelled with underscores.
            foreach (var server in new[] { canonicalRule[..slash], canonicalRule[..slash].Replace('-', '_') })
            {
                if (string.Equals($"@{server}/{tool}", name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals($"mcp__{server}__{tool}", name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool TrySplit(string rest, string separator, out string localName)
        {
            localName = string.Empty;
            // Tool names are identifiers and never contain the separator, so
            // splitting at the last one is unambiguous.
            var at = rest.LastIndexOf(separator, StringComparison.Ordinal);
            // Zero rejects an empty server; an empty tool is checked after the split.
            if (at <= 0)
            {
                return false;
            }

            var server = rest[..at];
            var tool = rest[(at + separator.Length)..];
            if (tool.Length == 0 || !IsOurServer(server))
            {
                return false;
            }

            localName = tool;
            return true;
        }
    }
}
