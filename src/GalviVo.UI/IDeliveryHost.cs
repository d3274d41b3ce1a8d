using GalviVo.Ipc;

namespace GalviVo.UI;

/// <summary>Where the agent's events are delivered, in order, on the window's thread.</summary>
public interface IDeliveryHost
{
    /// <summary>
    /// Adds one event to the transcript. <paramref name="beforeFirstPrompt"/> marks the rows of
    /// the session's setup, delivered before the person's first prompt.
    /// </summary>
    void Deliver(AgentEventDto ev, bool beforeFirstPrompt = false);
}
