namespace Velbenia.Compilation;

/// <summary>
/// A ::: container whose name is one of the admonition kinds; Children are its nested blocks.
/// </summary>
internal sealed record class LithoAdmonition(string Kind, IReadOnlyList<LithoBlock> Children, SourceSpan Span) : LithoBlock(Span);
