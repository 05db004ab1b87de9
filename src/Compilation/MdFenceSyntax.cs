/*
 * Holds the source spans of a fenced block: the opening, optional info, content and optional
 * closing, with the info text and the projected content.
 */
namespace Velbenia.Compilation;

internal sealed record MdFenceSyntax(
	SourceSpan Opening,
	SourceSpan? Info,
	SourceSpan Content,
	SourceSpan? Closing,
	string InfoText,
	MdTextProjection Text);
