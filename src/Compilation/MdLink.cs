namespace Velbenia.Compilation;

/// <summary>
/// One link fact with raw spans: RawSpan equals its syntax node's span, TargetRawSpan covers the
/// destination as written. Label is the visible label text, or the label of a definition.
/// </summary>
internal sealed record MdLink(
    MdLinkKind Kind,
    MdLinkResolution Resolution,
    MdRawRange RawSpan,
    MdRawRange? TargetRawSpan,
    string Destination,
    string? Title,
    string? Label);
