/*
 * Quote block node that wraps nested child blocks with their span.
 */
namespace Velbenia.Compilation;

internal sealed record class LithoQuote(IReadOnlyList<LithoBlock> Children, SourceSpan Span) : LithoBlock(Span);
