/*
 * Immutable block node for a footnote definition, keeping raw and normalized labels and nested
 * blocks.
 */
namespace Velbenia.Compilation;

internal sealed record class LithoFootnoteDefinition(
	string Label,
	string NormalizedLabel,
	SourceSpan LabelSpan,
	IReadOnlyList<LithoBlock> Children,
	SourceSpan Span
) : LithoBlock(Span) {
	internal MdFootnoteBinding Binding { get; init; } = new();
	/// <summary>
	/// Read from Binding on every access rather than stored separately.
	/// </summary>
	internal int? Number => Binding.Number;
	internal bool IsDuplicate { get; init; }
}
