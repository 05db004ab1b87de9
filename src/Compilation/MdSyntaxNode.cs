/*
 * An immutable syntax tree node. It holds a kind, an optional raw span and a child list, plus
 * optional fields used only by some kinds: heading level, list data, task state, code info, link
 * target and title, reference label, content projection, directive, table cells and footnote data.
 */
namespace Velbenia.Compilation;

internal sealed class MdSyntaxNode(
	MdSyntaxKind kind,
	MdRawRange? rawSpan,
	IReadOnlyList<MdSyntaxNode> children,
	string? text = null,
	int? headingLevel = null,
	int? orderedListStart = null,
	bool? isTightList = null,
	bool? taskChecked = null,
	string? codeInfo = null,
	string? target = null,
	MdRawRange? targetRawSpan = null,
	string? title = null,
	string? referenceLabel = null,
	MdRawRange? contentRawSpan = null,
	MdTextProjection? content = null,
	MdRawRange? referenceLabelRawSpan = null,
	MdDirectiveSyntax? directive = null,
	IReadOnlyList<MdTableCellSyntax>? tableCells = null,
	int? footnoteNumber = null,
	int? footnoteOccurrence = null,
	string? footnoteNormalizedLabel = null,
	bool? footnoteIsDuplicate = null)
{
	internal MdSyntaxKind Kind { get; } = kind;

	internal MdRawRange? RawSpan { get; } = rawSpan;

	/// <summary>
	/// Children are passed through MdFreeze.Copy when the node is built, so WithoutRawSpan hands
	/// that stored list to the new node.
	/// </summary>
	internal IReadOnlyList<MdSyntaxNode> Children { get; } = MdFreeze.Copy(children);

	internal string? Text { get; } = text;

	internal int? HeadingLevel { get; } = headingLevel;

	internal int? OrderedListStart { get; } = orderedListStart;

	internal bool? IsTightList { get; } = isTightList;

	internal bool? TaskChecked { get; } = taskChecked;

	internal string? CodeInfo { get; } = codeInfo;

	internal string? Target { get; } = target;

	internal MdRawRange? TargetRawSpan { get; } = targetRawSpan;

	internal string? Title { get; } = title;

	internal string? ReferenceLabel { get; } = referenceLabel;

	internal MdRawRange? ContentRawSpan { get; } = contentRawSpan;

	internal MdTextProjection? Content { get; } = content;

	internal MdRawRange? ReferenceLabelRawSpan { get; } = referenceLabelRawSpan;

	internal MdDirectiveSyntax? Directive { get; } = directive;

	/// <summary>
	/// A null tableCells argument becomes an empty list, so TableCells is never null.
	/// </summary>
	internal IReadOnlyList<MdTableCellSyntax> TableCells { get; } = tableCells is null
		? MdFreeze.Empty<MdTableCellSyntax>()
		: MdFreeze.Copy(tableCells);

	internal int? FootnoteNumber { get; } = footnoteNumber;

	internal int? FootnoteOccurrence { get; } = footnoteOccurrence;

	internal string? FootnoteNormalizedLabel { get; } = footnoteNormalizedLabel;

	internal bool? FootnoteIsDuplicate { get; } = footnoteIsDuplicate;

	/// <summary>
	/// Only this node's RawSpan is cleared. TargetRawSpan, ContentRawSpan, ReferenceLabelRawSpan
	/// and every child keep their spans.
	/// </summary>
	internal MdSyntaxNode WithoutRawSpan() => new(
		Kind,
		null,
		Children,
		Text,
		HeadingLevel,
		OrderedListStart,
		IsTightList,
		TaskChecked,
		CodeInfo,
		Target,
		TargetRawSpan,
		Title,
		ReferenceLabel,
		ContentRawSpan,
		Content,
		ReferenceLabelRawSpan,
		Directive,
		TableCells,
		FootnoteNumber,
		FootnoteOccurrence,
		FootnoteNormalizedLabel,
		FootnoteIsDuplicate);

	/// <summary>
	/// Visits nodes lazily in pre-order, depth first, using an explicit stack instead of recursion,
	/// so deep trees do not depend on call-stack depth. Cancellation is checked before each node is
	/// yielded and surfaces as an exception during enumeration.
	/// </summary>
	internal IEnumerable<MdSyntaxNode> DescendantsAndSelf(CancellationToken cancellationToken = default)
	{
		var pending = new Stack<MdSyntaxNode>();
		pending.Push(this);
		while (pending.Count != 0)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var node = pending.Pop();
			yield return node;
			// Children are pushed in reverse so they are popped, and therefore yielded, in their
			// original order.
			for (var i = node.Children.Count - 1; i >= 0; i--) pending.Push(node.Children[i]);
		}
	}
}
