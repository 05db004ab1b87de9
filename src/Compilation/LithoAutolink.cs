namespace Velbenia.Compilation;

/// <summary>
/// Represents a Litho autolink inline node.
/// </summary>
/// <param name="Href">The normalized link target.</param>
/// <param name="Text">The visible source text.</param>
/// <param name="Span">The source span covered by the node.</param>
internal sealed record LithoAutolink(
    string Href,
    string Text,
    SourceSpan Span) : LithoInline(Span);
