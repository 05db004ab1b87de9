namespace Velbenia;

public enum MarkdownFrontMatterScanState
{
    Unknown = 0,
    Missing = 1,
    Terminated = 2,
    Unterminated = 3,
    Resource = 4,
}

/// <summary>Recovered is front matter taken without an opening delimiter.</summary>
public enum MarkdownFrontMatterState
{
    Terminated = 0,
    Unterminated = 1,
    Recovered = 2,
}

public enum MarkdownFrontMatterRecovery
{
    None = 0,
    MissingOpening = 1,
}

/// <summary>A Fragment never has front matter.</summary>
public enum MarkdownInputKind
{
    Document = 0,
    Fragment = 1,
}
