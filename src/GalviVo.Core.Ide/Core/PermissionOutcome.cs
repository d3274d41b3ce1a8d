namespace GalviVo.Core
{
    /// <summary>How a tool call's permission was settled.</summary>
    public enum PermissionOutcomeKind
    {
        /// <summary>The agent decided by its own rules and never asked.</summary>
        AgentDecided,
        Allowed,
        Denied,
        AllowedByRule,
        DeniedByRule,
        AllowedByDefaultMode,
    }

    /// <summary>
    /// The permission record of one tool call. Rule is the rule that decided (or the one the
    /// person saved); RulePersisted tells a saved rule from one for this session only.
    /// CautionPrompted means the person was asked although a rule or the mode would have allowed it.
    /// </summary>
    public sealed record PermissionOutcome(
        PermissionOutcomeKind Kind,
        string? Rule = null,
        bool RulePersisted = false,
        bool CautionPrompted = false,
        string? CautionReason = null);
}
