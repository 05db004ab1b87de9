namespace Velbenia;

/// <summary>
/// Linear maps unit for unit, Atomic maps a whole span onto a whole span, Unknown has no origin.
/// </summary>
public enum MarkdownSegmentKind
{
    Unknown = 0,
    Linear = 1,
    Atomic = 2,
}

/// <summary>Ranked from worst to best: nothing mapped, parts unmapped, widened by atomic spans, exact.</summary>
public enum MarkdownMappingPrecision
{
    Unknown = 0,
    Conservative = 1,
    Atomic = 2,
    Exact = 3,
}
