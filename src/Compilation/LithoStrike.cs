namespace Velbenia.Compilation;

/// <summary>
/// Represents Litho strikethrough.
/// </summary>
/// <param name="Children">The child AST nodes.</param>
/// <param name="Span">The source span covered by the node.</param>
internal sealed record LithoStrike(
    IReadOnlyList<LithoInline> Children,
    SourceSpan Span) : LithoInline(Span);
