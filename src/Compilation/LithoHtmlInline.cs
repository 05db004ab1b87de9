/*
 * Inline node carrying raw HTML text and its source span.
 */
namespace Velbenia.Compilation;

internal sealed record LithoHtmlInline(string Text, SourceSpan Span) : LithoInline(Span);
