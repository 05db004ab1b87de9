namespace Velbenia.Compilation;

/// <summary>
/// An ATX or setext heading; Inlines and RawContent follow the same two phases as a paragraph.
/// </summary>
internal sealed record class LithoHeading(int Level, IReadOnlyList<LithoInline> Inlines, SourceSpan Span) : LithoBlock(Span)
{
    internal LithoRawText? RawContent { get; init; }
}
