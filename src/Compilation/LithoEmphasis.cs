namespace Velbenia.Compilation;

/// <summary>
/// Represents Litho emphasis.
/// </summary>
/// <param name="Level">The visible emphasis marker count, or <c>0</c> for inherited level.</param>
/// <param name="Children">The child AST nodes.</param>
/// <param name="Span">The source span covered by the node.</param>
internal sealed record LithoEmphasis(
    int Level,
    IReadOnlyList<LithoInline> Children,
    SourceSpan Span) : LithoInline(Span);
