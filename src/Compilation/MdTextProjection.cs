namespace Velbenia.Compilation;

internal sealed class MdTextProjection
{
    internal string Text { get; }
    internal IReadOnlyList<MdSourceSegment> SourceSegments { get; }

    internal MdTextProjection(string text, IReadOnlyList<MdSourceSegment> sourceSegments)
    {
        Text = text;
        SourceSegments = MdFreeze.Copy(sourceSegments);
    }

    /// <summary>
    /// For internal callers that build a projection and do not reuse the
    /// array; the immutable wrapper takes ownership of it without a second copy.
    /// </summary>
    internal static MdTextProjection CreateOwned(string text, MdSourceSegment[] sourceSegments) =>
        new(text, MdFreeze.Owned(sourceSegments));
}

/// <summary>
/// DecodedSpan indexes the projection text and RawSpan the source string. In directive values,
/// Linear segments have equal lengths and Atomic ones map one decoded character to two raw ones.
/// </summary>
internal sealed class MdSourceSegment
{
    internal MdSourceSegment(MdRawRange decodedSpan, MdRawRange? rawSpan, MdSegmentKind kind)
    {
        DecodedSpan = decodedSpan;
        RawSpan = rawSpan;
        Kind = kind;
    }

    internal MdRawRange DecodedSpan { get; }
    internal MdRawRange? RawSpan { get; }
    internal MdSegmentKind Kind { get; }
}
