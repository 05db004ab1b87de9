/*
 * Records a link's kind, an optional reference label and an optional target span.
 */
namespace Velbenia.Compilation;

internal sealed record MdLinkSyntax(
	MdLinkKind Kind,
	string? ReferenceLabel,
	SourceSpan? Target);
