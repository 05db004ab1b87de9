namespace Velbenia.Compilation;

/// <summary>
/// Inline line break node, flagged hard or not, with its source span.
/// </summary>
internal sealed record LithoLineBreak(bool Hard, SourceSpan Span) : LithoInline(Span);
