using Velbenia.Compilation;

namespace Velbenia;

/// <summary>
/// Decoded text together with the map from its UTF-16 units back to the original text.
/// </summary>
public sealed class MarkdownTextProjection
{
    private readonly MdTextProjection core;

    internal MarkdownTextProjection(MdTextProjection projection)
    {
        core = projection;
        Text = projection.Text;
    }

    public string Text { get; }

    /// <summary>
    /// Maps a span of Text to the raw ranges it came from. An empty span is a caret position.
    /// A span past the end of Text throws ArgumentOutOfRangeException.
    /// </summary>
    public MarkdownMappingResult Map(RawSpan decodedSpan) =>
        new(MdSourceMapping.Map(core, new MdRawRange(decodedSpan.Start, decodedSpan.Length)));
}

/// <summary>The raw ranges behind a decoded span, in decoded order, and how exactly they cover it.</summary>
public sealed class MarkdownMappingResult
{
    internal MarkdownMappingResult(MdMappingResult result)
    {
        RawFragments = MarkdownCollections.Convert(result.RawFragments, static range => RawSpan.From(range));
        Precision = (MarkdownMappingPrecision)result.Precision;
    }

    public IReadOnlyList<RawSpan> RawFragments { get; }
    public MarkdownMappingPrecision Precision { get; }
}
