using System;
using System.Globalization;

namespace GalviVo.Core.Ide;

/// <summary>
/// Bounds the synchronous work the debugger does on a guarded value. Every
/// evaluation takes one unit; when the page's budget runs out the remainder
/// is skipped and <see cref="Skipped"/> rises by the number of units refused.
/// </summary>
public sealed class DebugEvalBudget
{
    /// <summary>Evaluations bounded by this one page.</summary>
    private int _remaining = 64;

    /// <summary>Units refused once the budget was exhausted.</summary>
    public int Skipped { get; private set; }

    /// <summary>Exhaustion does not clear.</summary>
    public bool Exhausted => _remaining <= 0;

    /// <summary>Takes one unit, or — once the budget is exhausted — refuses it and counts the skip.</summary>
    public bool TryTake()
    {
        // The budget is never refilled, so after 64 successful takes every call returns false and
        // adds one skip.
        if (_remaining <= 0)
        {
            ++Skipped;
            return false;
        }
        --_remaining;
        return true;
    }
}

/// <summary>
/// Pure decision rules behind the debugger's handling of guarded debuggee
/// values. Kept free of COM types so they are testable apart from the IDE
/// binding.
/// </summary>
public static class DebugValueRules
{
    /// <summary>
    /// What an evaluation of the value's source decides: a side-effecting
    /// source needs code, an error-free one is a value, anything else is
    /// unavailable.
    /// </summary>
    public static DebugValueKind Classify(bool guarded, bool hasError, bool hasSideEffect)
    {
        // A side effect outranks an error, so a source with both is NeedsCode rather than
        // Unavailable.
        return hasSideEffect ? DebugValueKind.NeedsCode
            : !hasError ? DebugValueKind.Value
            : DebugValueKind.Unavailable;
    }

    /// <summary>
    /// Whether a guarded source that reported an error, but declares no side
    /// effect, may need code to run before it yields a value.
    /// </summary>
    public static bool MayNeedCode(bool guarded, bool hasError, bool hasSideEffect)
    {
        // This is the combination that Classify maps to Unavailable, limited here to guarded
        // sources.
        return guarded && hasError && !hasSideEffect;
    }

    /// <summary>
    /// Whether an expression node may report a summary for itself. Unguarded
    /// or non-expandable nodes always may; an expandable node of a guarded
    /// value only once its expansion yielded nothing or was summarized.
    /// </summary>
    public static bool CanReportSummary(bool guarded, bool isExpandable, DebugExpansion expansion)
    {
        return !guarded || !isExpandable || expansion == DebugExpansion.YieldedNothing || expansion == DebugExpansion.Summarized;
    }

    /// <summary>
    /// The reason a marker has no value: an unexpanded expandable node is
    /// "notExpanded", a value that was not reported is "notReported", a source
    /// that needs code is "needsCode", and anything else is "notReadable".
    /// </summary>
    /// <remarks><c>null</c> when the marker already carries a value.</remarks>
    public static string? WhyNoValue(DebugValueKind kind, bool hasValue, bool isExpandable)
    {
        // Only a Value kind splits by expandability. Every other kind without a value is
        // "notReadable" unless it needs code.
        return hasValue ? null
            : kind == DebugValueKind.Value ? (isExpandable ? "notExpanded" : "notReported")
            : kind == DebugValueKind.NeedsCode ? "needsCode"
            : "notReadable";
    }

    /// <summary>
    /// Whether <paramref name="type"/> is an array of a primitive type, named
    /// either by its C# keyword or by its CLR name.
    /// </summary>
    public static bool IsSummarizedArray(string? type)
    {
        // Reads the runtime name so that a type like "object {int[]}" counts by its inner array
        // type.
        string? runtime = RuntimeTypeName(type);
        if (runtime is null || !runtime.EndsWith("[]", StringComparison.Ordinal))
        {
            return false;
        }
        // Drops one "[]", so "System.Int32[]" gives "Int32", while a jagged "int[][]" leaves
        // "int[]", which is not listed and gives false.
        var element = runtime[..^2];
        int dot = element.LastIndexOf('.');
        if (dot >= 0) { element = element[(dot + 1)..]; }
        return Array.IndexOf(PrimitiveElements, element) >= 0;
    }

    /// <summary>
    /// The C# keyword/CLR pair of names for the primitives the debugger casings
    /// as keywords — together they are the primitive set the debugger prints.
    /// </summary>
    private static readonly string[] PrimitiveElements =
        ["bool", "byte", "sbyte", "char", "short", "ushort", "int", "uint", "long", "ulong",
            "float", "double", "decimal",
            "Boolean", "Byte", "SByte", "Char", "Int16", "UInt16", "Int32", "UInt32",
            "Int64", "UInt64", "Single", "Double", "Decimal",
            "IntPtr", "UIntPtr"];

    /// <summary>
    /// The type to report for a node: the name inside a trailing '{…}' suffix
    /// when one is present and not empty, otherwise the trimmed type itself,
    /// or <c>null</c> when nothing is left.
    /// </summary>
    public static string? RuntimeTypeName(string? type)
    {
        var trimmed = type?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed[^1] != '}')
        {
            // No '{…}' type-source suffix — keep whatever the debugger said.
            return string.IsNullOrEmpty(trimmed) ? null : trimmed;
        }
        int open = trimmed.LastIndexOf('{');
        // A closing brace with no opening one is kept as the type unchanged.
        if (open < 0)
        {
            return trimmed;
        }
        // For example "object {System.String}" gives "System.String", while "object { }" has an
        // empty inner part and returns the whole trimmed text.
        var inner = trimmed[(open + 1)..^1].Trim();
        return inner.Length == 0 ? trimmed : inner;
    }

    /// <summary>
    /// A <i>real</i> child member, as opposed to a synthetic node: one that
    /// exists and carries a type.
    /// </summary>
    public static bool IsRealMember(DebugEvaluationChild child)
    {
        return child is not null && !string.IsNullOrEmpty(child.Type);
    }

    /// <summary>
    /// Wire-size guard for very long strings: values longer than 1000
    /// characters are cut with an explicit remainder note, so shorter values
    /// stay unchanged.
    /// </summary>
    public static string? ClampValue(string? value)
    {
        const int cap = 1000;
        // Exactly 1000 characters is still returned unchanged.
        if (value is null || value.Length <= cap) { return value; }
        var more = value.Length - cap;
        // A 1234-character value keeps 1000 characters plus "… (+234 more characters)", so the
        // result is longer than the cap. Invariant culture keeps the digits the same on every
        // locale.
        return value[..cap] + "… (+" + more.ToString(CultureInfo.InvariantCulture) + " more characters)";
    }
}
