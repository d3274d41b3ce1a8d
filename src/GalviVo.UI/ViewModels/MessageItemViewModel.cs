using System;
using System.Collections.Generic;
using GalviVo.Core;

namespace GalviVo.UI.ViewModels;

/// <summary>
/// One turn of conversation: something the person sent, or something the model said.
/// </summary>
public sealed class MessageItemViewModel : ChatItemViewModel
{
    private string _text = string.Empty;

    public MessageItemViewModel(
        MessageRole role,
        string text = "",
        string? deliveryNote = null,
        IReadOnlyList<AttachmentViewModel>? attachments = null,
        IReadOnlyList<ContextItemViewModel>? contexts = null)
    {
        Role = role;
        _text = text;
        DeliveryNote = deliveryNote;
        // The lists are never null, so the Has* checks can read Count directly.
        Attachments = attachments ?? Array.Empty<AttachmentViewModel>();
        Contexts = contexts ?? Array.Empty<ContextItemViewModel>();
    }

    public MessageRole Role { get; }

    /// <summary>What the person attached. Empty when nothing was attached.</summary>
    public IReadOnlyList<AttachmentViewModel> Attachments { get; }

    /// <summary>Whether there is anything to draw above the text.</summary>
    public bool HasAttachments => Attachments.Count > 0;

    /// <summary>
    /// The context items that came with the message, shown apart from the person's own words.
    /// </summary>
    public IReadOnlyList<ContextItemViewModel> Contexts { get; }

    /// <summary>Whether there is anything to draw above the text.</summary>
    public bool HasContexts => Contexts.Count > 0;

    /// <summary>
    /// A note on how the message was delivered; <c>null</c> for ordinary messages.
    /// </summary>
    public string? DeliveryNote { get; }

    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value);
    }

    public bool IsUser => Role == MessageRole.User;
    public bool IsAssistant => Role == MessageRole.Assistant;
    public bool IsThinking => Role == MessageRole.Thinking;

    /// <summary>
    /// An empty message copies nothing, because Copy skips empty text.
    /// </summary>
    public override string CopyText => Text;

    /// <summary>
    /// Each delta replaces Text and raises a change, so streamed text updates the view piece by
    /// piece. For example, "Hel" followed by "lo" gives "Hello" after two notifications.
    /// </summary>
    public void Append(string delta) => Text += delta;
}
