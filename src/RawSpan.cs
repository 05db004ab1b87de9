using Velbenia.Compilation;

namespace Velbenia;

/// <summary>
/// A zero-based, half-open range of UTF-16 units in the original text.
/// </summary>
public readonly record struct RawSpan
{
    public RawSpan(int start, int length)
    {
        Start = start;
        Length = length;
    }

    public int Start { get; }
    public int Length { get; }
    public int End => Start + Length;

    internal static RawSpan From(MdRawRange range) => new(range.Start, range.Length);

    internal static RawSpan? From(MdRawRange? range) => range is { } value ? From(value) : null;
}
