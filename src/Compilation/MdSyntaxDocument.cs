/*
 * Pairs the facts computed for a document with the root of its syntax tree.
 */
namespace Velbenia.Compilation;

internal sealed class MdSyntaxDocument(MdDocumentFacts facts, MdSyntaxNode root)
{
	internal MdDocumentFacts Facts { get; } = facts;

	internal MdSyntaxNode Root { get; } = root;
}
