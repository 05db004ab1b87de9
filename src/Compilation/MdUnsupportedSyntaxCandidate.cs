/*
 * Pairs an unsupported-syntax kind and reason text with the raw source range where it was found;
 * values are fixed at construction.
 */
namespace Velbenia.Compilation;

internal sealed class MdUnsupportedSyntaxCandidate
{
    public MdUnsupportedSyntaxCandidate(MdUnsupportedSyntaxKind kind, string reason, MdRawRange rawSpan)
    {
        Kind = kind;
        Reason = reason;
        RawSpan = rawSpan;
    }

    internal MdUnsupportedSyntaxKind Kind { get; }

    internal string Reason { get; }

    internal MdRawRange RawSpan { get; }
}
