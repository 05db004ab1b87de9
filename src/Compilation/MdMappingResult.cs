namespace Velbenia.Compilation;

internal sealed class MdMappingResult
{
    internal IReadOnlyList<MdRawRange> RawFragments { get; }
    internal MdMappingPrecision Precision { get; }

    /// <summary>
    /// The list is copied, or shared if it is already a snapshot, so later changes by the caller do
    /// not show.
    /// </summary>
    internal MdMappingResult(IReadOnlyList<MdRawRange> rawFragments, MdMappingPrecision precision)
    {
        RawFragments = MdFreeze.Copy(rawFragments);
        Precision = precision;
    }

    /// <summary>
    /// For callers that discard the source array after construction. The
    /// array is wrapped without a second element-wise copy.
    /// </summary>
    internal static MdMappingResult CreateOwned(MdRawRange[] rawFragments, MdMappingPrecision precision) =>
        new(MdFreeze.Owned(rawFragments), precision);
}
