/*
 * Block node carrying math content as a raw string plus span.
 */
namespace Velbenia.Compilation;

internal sealed record class LithoMath(string Content, SourceSpan Span) : LithoBlock(Span);
