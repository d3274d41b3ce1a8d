namespace GalviVo.Core.Ide;

/// <summary>What became of one evaluated value.</summary>
public enum DebugValueKind
{
    Value,
    Refused,
    Unavailable,
    NeedsCode,
}

/// <summary>How far an expandable value's children were read.</summary>
public enum DebugExpansion
{
    NotExpanded,
    Expanded,
    YieldedNothing,
    Summarized,
}

/// <summary>One child (member, element) of an evaluated value.</summary>
public sealed class DebugEvaluationChild
{
    public string Name { get; init; }
    public string Type { get; init; }
    public string Value { get; init; }
    public bool IsExpandable { get; init; }
    public bool IsProperty { get; init; }
    /// <summary>Why the child has no value (see <see cref="DebugValueRules.WhyNoValue"/>), or null.</summary>
    public string ValueUnavailable { get; init; }
    public string Message { get; init; }
}
