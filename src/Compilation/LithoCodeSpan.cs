namespace Velbenia.Compilation;

/// <summary>
/// Represents Litho code span inline content.
/// </summary>
/// <param name="Code">The cooked code span value.</param>
/// <param name="Span">The source span covered by the node.</param>
internal sealed record LithoCodeSpan(
    string Code,
    SourceSpan Span) : LithoInline(Span);
