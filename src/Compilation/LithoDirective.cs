/*
 * Immutable block node pairing a directive name with nested child blocks.
 */
namespace Velbenia.Compilation;

internal sealed record class LithoDirective(string Name, IReadOnlyList<LithoBlock> Children, SourceSpan Span) : LithoBlock(Span);
