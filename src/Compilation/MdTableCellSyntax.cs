/*
 * Holds one table cell's position, optional raw range and text.
 */
namespace Velbenia.Compilation;

internal sealed record MdTableCellSyntax(int Row, int Column, MdRawRange? RawSpan, MdTextProjection Content);
