namespace Velbenia;

/// <summary>
/// The views an analysis can be asked for. Bit i is slot i of the availability table, and the values
/// enter the analysis hash.
/// </summary>
[Flags]
public enum MarkdownAnalysisParts
{
    None = 0,
    FrontMatter = 1 << 0,
    Headings = 1 << 1,
    Sections = 1 << 2,
    Links = 1 << 3,
    Fences = 1 << 4,
    TextRegions = 1 << 5,
    Syntax = 1 << 6,
    UnsupportedSyntax = 1 << 7,
}

public enum MarkdownAnalysisAvailability
{
    NotRequested = 0,
    Unavailable = 1,
    Completed = 2,
    PartialCompleted = 3,
}
