namespace Velbenia;

/// <summary>Whether a parse produced every fact (Success), stopped early (Partial) or produced none (Failed).</summary>
public enum MarkdownParseStatus
{
    Success = 0,
    Partial = 1,
    Failed = 2,
}

public enum MarkdownDiagnosticSeverity
{
    Error = 0,
    Warning = 1,
    Information = 2,
}
