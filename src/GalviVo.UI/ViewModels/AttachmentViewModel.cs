namespace GalviVo.UI.ViewModels;

/// <summary>A file the person attached to a message.</summary>
public sealed class AttachmentViewModel
{
    public AttachmentViewModel(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

/// <summary>A piece of IDE context sent with a message (the open file, a selection), shown apart from the person's words.</summary>
public sealed class ContextItemViewModel
{
    public ContextItemViewModel(string label, string text)
    {
        Label = label;
        Text = text;
    }

    public string Label { get; }
    public string Text { get; }
}
