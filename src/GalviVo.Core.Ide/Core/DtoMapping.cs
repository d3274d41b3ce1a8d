using System;
using GalviVo.Ipc;

namespace GalviVo.Core
{
    /// <summary>Turns wire records into the core's own types.</summary>
    public static class DtoMapping
    {
        /// <summary>
        /// The permission record, or <c>null</c> when the event carries none (or names no kind
        /// that parses). The kind is matched by name, ignoring case; a number is kept as given,
        /// so an unknown one still reads as an unrecognised record.
        /// </summary>
        public static PermissionOutcome? ToOutcome(PermissionOutcomeDto? dto)
        {
            if (dto == null || !Enum.TryParse(dto.Kind, ignoreCase: true, out PermissionOutcomeKind kind))
            {
                return null;
            }
            return new PermissionOutcome(kind, dto.Rule, dto.RulePersisted, dto.CautionPrompted, dto.CautionReason);
        }
    }
}
