namespace Velbenia.Compilation;

/// <summary>
/// A thematic break.
/// </summary>
internal sealed record class LithoBreak(SourceSpan Span) : LithoBlock(Span);
