/*
 * List item node holding nested blocks and a nullable Checked flag.
 */
namespace Velbenia.Compilation;

internal sealed record class LithoItem(IReadOnlyList<LithoBlock> Children, bool? Checked, SourceSpan Span) : LithoNode(Span);
