namespace GalviVo.Core
{
    /// <summary>Who a transcript bubble speaks for: the person, the model's reply, or its thinking.</summary>
    public enum MessageRole
    {
        User,
        Assistant,
        Thinking,
    }
}
