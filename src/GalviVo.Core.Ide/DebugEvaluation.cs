using System;
using System.Collections.Generic;

namespace GalviVo.Core.Ide
{
    /// <summary>One expression evaluated in a stopped frame, with the children read under it.</summary>
    public sealed class DebugEvaluation
    {
        public string Expression { get; init; }

        public DebugValueKind Kind { get; init; }

        public string Type { get; init; }

        public string Value { get; init; }

        /// <summary>Why there is no value (an error, a refusal), or null.</summary>
        public string Message { get; init; }

        public bool IsExpandable { get; init; }

        /// <summary>Whether the value may need code to run in the program (see <see cref="DebugValueRules.MayNeedCode"/>).</summary>
        public bool MayNeedCode { get; init; }

        public IReadOnlyList<DebugEvaluationChild> Children { get; init; } = Array.Empty<DebugEvaluationChild>();

        /// <summary>The children that were not listed, or null when none were left out.</summary>
        public DebugOmitted Omitted { get; init; }
    }

    /// <summary>
    /// Children left out of an evaluation: how many (at least that many when
    /// <see cref="CountIsFloor"/>, as when the reading stopped before the end), why, and the names
    /// of those known.
    /// </summary>
    public sealed record DebugOmitted(int Count, DebugOmissionReason Reason, bool CountIsFloor, IReadOnlyList<string> Names);

    /// <summary>Why children of an evaluated value were left out.</summary>
    public enum DebugOmissionReason
    {
        /// <summary>More children than one evaluation lists.</summary>
        ChildLimit,
        /// <summary>The page's evaluation budget (<see cref="DebugEvalBudget"/>) ran out.</summary>
        BudgetExhausted,
        /// <summary>An array of primitives: its value summary stands for the elements.</summary>
        SummarizedArray,
    }

    /// <summary>The wire spelling of omission reasons.</summary>
    public static class DebugOmission
    {
        public static string WireName(DebugOmissionReason reason)
        {
            return reason switch
            {
                DebugOmissionReason.ChildLimit => "childLimit",
                DebugOmissionReason.BudgetExhausted => "budgetExhausted",
                DebugOmissionReason.SummarizedArray => "summarizedArray",
                _ => reason.ToString(),
            };
        }
    }
}
