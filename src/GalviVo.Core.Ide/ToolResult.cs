namespace GalviVo.Core.Ide
{
    /// <summary>What a tool hands back to the agent: its text (usually JSON) and whether it failed.</summary>
    public sealed class ToolResult
    {
        public ToolResult(bool isError, string text)
        {
            IsError = isError;
            Text = text;
        }

        public bool IsError { get; }

        public string Text { get; }
    }
}
