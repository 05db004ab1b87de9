namespace Velbenia.Compilation;

internal enum MdFrontMatterScanState
{
    Unknown = 0,
    Missing = 1,
    Terminated = 2,
    Unterminated = 3,
    Resource = 4,
}

/// <summary>
/// Recovered is front matter taken without an opening delimiter.
/// </summary>
internal enum MdFrontMatterState
{
    Terminated = 0,
    Unterminated = 1,
    Recovered = 2,
}

internal enum MdFrontMatterRecovery
{
    None = 0,
    MissingOpening = 1,
}

internal enum MdInputKind
{
    Document = 0,
    Fragment = 1,
}
