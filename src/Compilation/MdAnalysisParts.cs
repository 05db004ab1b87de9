namespace Velbenia.Compilation;

/// <summary>
/// Bit i is slot i of the public availability table, and the values enter the analysis hash.
/// </summary>
[Flags]
internal enum MdAnalysisParts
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
    AllFacts = FrontMatter | Headings | Sections | Links | Fences | TextRegions,
    Complete = AllFacts | Syntax | UnsupportedSyntax,
}

internal enum MdAnalysisAvailability
{
    NotRequested = 0,
    Unavailable = 1,
    Complete = 2,
    Partial = 3,
}
