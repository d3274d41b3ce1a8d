/*
 * Immutable value record holding a connection flag, an optional served-tool count, tool names and
 * a call count.
 */
using System.Collections.Generic;

namespace GalviVo.Ipc
{
    public sealed record McpBridgeDto(
        bool             Connected,
        int?             ToolsServed,
        IReadOnlyList<string> ToolNames,
        int              ToolCalls);
}
