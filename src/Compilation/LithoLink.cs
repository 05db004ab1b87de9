namespace Velbenia.Compilation;

/// <summary>
/// Represents Litho link or image inline content.
/// </summary>
/// <param name="Label">The visible label inline content.</param>
/// <param name="Url">The link or image URL.</param>
/// <param name="Title">The optional link or image title.</param>
/// <param name="Image">A value indicating whether this represents an image.</param>
/// <param name="Span">The source span covered by the node.</param>
internal sealed record LithoLink(
    IReadOnlyList<LithoInline> Label,
    string Url,
    string? Title,
    bool Image,
    SourceSpan Span) : LithoInline(Span)
{
    /// <summary>
    /// Not a positional parameter, so set it by initializer or `with`; it still takes part in
    /// record value equality.
    /// </summary>
    internal MdLinkSyntax? LinkSyntax { get; init; }
}
