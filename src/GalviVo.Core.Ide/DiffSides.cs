namespace GalviVo.Core.Ide
{
    /// <summary>The two sides of an edit's diff and the one-based line the edit sits at.</summary>
    public sealed record DiffSides(string OldSide, string NewSide, int Line);
}
