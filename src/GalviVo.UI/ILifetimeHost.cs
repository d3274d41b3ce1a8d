namespace GalviVo.UI;

/// <summary>
/// The conversation's lifetime as the window holds it. Nothing outside the chat calls into it
/// yet, so it carries no members.
/// </summary>
public interface ILifetimeHost
{
}
