using System.Text.Json;

namespace GalviVo.Core.Ide
{
    /// <summary>Recognises the tool results that carry a <c>resultKind</c> the chat renders as a card.</summary>
    public static class StructuredToolResult
    {
        /// <summary>A run_tests result.</summary>
        public static bool IsTestRun(string message) => HasResultKind(message, "testRun");

        /// <summary>A set_breakpoint result.</summary>
        public static bool IsBreakpoints(string message) => HasResultKind(message, "breakpoints");

        private static bool HasResultKind(string message, string kind)
        {
            // Cheap refusals first: most tool output is not JSON at all.
            if (string.IsNullOrEmpty(message) || message.IndexOf("\"resultKind\"", System.StringComparison.Ordinal) < 0) return false;
            try
            {
                using var document = JsonDocument.Parse(message);
                return document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("resultKind", out var value)
                    && value.ValueKind == JsonValueKind.String
                    && value.GetString() == kind;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
