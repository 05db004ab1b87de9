namespace Velbenia.Syntax.Text;

/// <summary>
/// Structures that are counted against the output budget one item each.
/// </summary>
internal enum StructureLimit
{
    TableCells,
}
