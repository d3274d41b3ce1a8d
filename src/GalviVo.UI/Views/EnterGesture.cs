namespace GalviVo.UI.Views;

/// <summary>What Enter does while a turn is in flight; see <see cref="EnterGestures.For"/>.</summary>
public enum EnterGesture
{
    /// <summary>Send as a plain message; the turn carries on.</summary>
    Queue,
    /// <summary>Insert a newline.</summary>
    Newline,
    /// <summary>Steer: ends this step, the rest waits.</summary>
    NextStep,
    /// <summary>Interrupt: stops at the next safe point.</summary>
    Now,
}
