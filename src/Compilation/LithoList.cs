/*
 * List block holding ordering, starting number, tightness and typed items.
 */
namespace Velbenia.Compilation;

internal sealed record class LithoList(bool Ordered, int Start, IReadOnlyList<LithoItem> Items, bool Tight, SourceSpan Span) : LithoBlock(Span);
