namespace Velbenia.Compilation;

/// <summary>
/// Represents a Litho footnote reference inline node.
/// </summary>
/// <param name="Label">The source footnote label.</param>
/// <param name="NormalizedLabel">The normalized footnote label identity.</param>
/// <param name="Number">The resolved footnote number, or <see langword="null"/> for undefined labels.</param>
/// <param name="Occurrence">The occurrence number for this rendered reference.</param>
/// <param name="LabelSpan">The source span for the label text.</param>
/// <param name="Span">The source span covered by the node.</param>
internal sealed record LithoFootnoteReference(
    string Label,
    string NormalizedLabel,
    int? Number,
    int Occurrence,
    SourceSpan LabelSpan,
    SourceSpan Span) : LithoInline(Span);
