using System.Windows.Input;

namespace GalviVo.UI.Views;

/// <summary>
/// Which enter gesture is in play while a turn is in flight — chosen from the keys held
/// <b>at the moment the key is pressed</b>.
/// </summary>
public static class EnterGestures
{
    /// <summary>
    /// The gesture implied by the modifier keys held with Enter:
    /// <list type="bullet">
    ///   <item><description><c>Shift+Enter</c> — a newline;</description></item>
    ///   <item><description><c>Enter</c> — send as a plain message, the turn carries on;</description></item>
    ///   <item><description><c>Ctrl+Enter</c> — steer: ends this step, the rest waits;</description></item>
    ///   <item><description><c>Ctrl+Shift+Enter</c> — interrupt: stops at the next safe point.</description></item>
    /// </list>
    /// Shift wins over Control, so <c>Ctrl+Shift+Enter</c> is an interrupt and never a steer.
    /// <para>
    /// Defaults to <c>Queue</c> — send as a plain message.
    /// </para>
    /// </summary>
    public static EnterGesture For(ModifierKeys modifiers)
    {
        // Only Control and Shift are read. Alt or Windows held with Enter leave the result
        // unchanged.
        bool control = (modifiers & ModifierKeys.Control) != 0;
        bool shift = (modifiers & ModifierKeys.Shift) != 0;

        // The order of the checks sets the precedence. Shift alone is handled first, so each later
        // check only sees Shift together with Control, or no Shift at all.
        if (shift && !control) return EnterGesture.Newline;
        // With no modifiers, or only keys other than Control and Shift, the message is sent as a
        // plain queued one.
        if (!control) return EnterGesture.Queue;
        if (!shift) return EnterGesture.NextStep;
        // Reached only when both Control and Shift are held.
        return EnterGesture.Now;
    }
}
