namespace Velbenia.Compilation;

/// <summary>
/// Represents Litho inline math content.
/// </summary>
/// <param name="Content">The math source text.</param>
/// <param name="Span">The source span covered by the node.</param>
internal sealed record LithoMathInline(
    string Content,
    SourceSpan Span) : LithoInline(Span);
