/*
 * Directive attribute with its name, raw spans (value and quotes optional) and projected value.
 */
namespace Velbenia.Compilation;

internal sealed record MdDirectiveAttribute(
    string Name,
    MdRawRange RawSpan,
    MdRawRange NameRawSpan,
    MdRawRange? ValueRawSpan,
    MdRawRange? OpeningQuoteRawSpan,
    MdRawRange? ClosingQuoteRawSpan,
    MdTextProjection Value);
