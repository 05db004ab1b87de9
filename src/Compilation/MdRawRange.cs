namespace Velbenia.Compilation;

/// <summary>
/// A zero-based, half-open interval in the pipeline input string.
/// Its components and derived end are checked nonnegative and
/// representable; mutation is no longer possible after construction.
/// </summary>
internal readonly record struct MdRawRange
{
    internal MdRawRange(int start, int length)
    {
        if (start < 0 || length < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(start));
        }
        // Rejects ranges whose end would pass int.MaxValue with OverflowException, so End cannot
        // overflow later.
        _ = checked(start + length);

        Start = start;
        Length = length;
    }

    internal int Start { get; }
    internal int Length { get; }
    internal int End => checked(Start + Length);
}
