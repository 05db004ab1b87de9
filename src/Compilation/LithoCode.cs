namespace Velbenia.Compilation;

/// <summary>
/// Indented or fenced code; only a fenced block has Info and FenceSyntax.
/// </summary>
internal sealed record class LithoCode(bool Fenced, string Text, string? Info, SourceSpan Span) : LithoBlock(Span)
{
    internal MdFenceSyntax? FenceSyntax { get; init; }
}
