namespace Velbenia.Compilation;

/// <summary>
/// The block phase leaves one LithoRawText in Inlines; the resolve phase replaces it by real inlines
/// and keeps it in RawContent.
/// </summary>
internal sealed record class LithoParagraph(IReadOnlyList<LithoInline> Inlines, SourceSpan Span) : LithoBlock(Span)
{
    internal LithoRawText? RawContent { get; init; }
}
