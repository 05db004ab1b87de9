namespace Velbenia.Compilation;

/// <summary>
/// Segments in decoded order, read by index so that a struct adapter can serve them without copying.
/// </summary>
internal interface IMdMappingSegments
{
    int Count { get; }

    MdMappingSegment Get(int index);
}
