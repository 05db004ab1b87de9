namespace Velbenia.Compilation;

/// <summary>
/// An HTML block carried verbatim as Text.
/// </summary>
internal sealed record class LithoHtmlBlock(string Text, SourceSpan Span) : LithoBlock(Span);
