namespace Velbenia.Compilation;

/// <summary>
/// A pipe table: Rows[0] is the header row, each cell a list of inlines (one LithoRawText before the
/// resolve phase). CellSpans, when given, holds the body span of each cell's content.
/// </summary>
internal sealed record class LithoTable(
    IReadOnlyList<IReadOnlyList<IReadOnlyList<LithoInline>>> Rows,
    IReadOnlyList<IReadOnlyList<SourceSpan>>? CellSpans,
    SourceSpan Span) : LithoBlock(Span);
