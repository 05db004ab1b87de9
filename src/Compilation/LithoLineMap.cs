namespace Velbenia.Compilation;

/// <summary>
/// Maps the local text of a LithoRawText (lines joined by '\n', container prefixes and indentation
/// stripped) back to body offsets. Line k starts at local LocalStarts[k] and at body BodyStarts[k];
/// inside a line each local unit is one body character, except an escaped pipe, whose one local '|'
/// stands for the two body characters "\|". The '\n' that ends a line maps to the first character
/// of the line ending.
/// </summary>
internal sealed record LithoLineMap(int[] LocalStarts, int[] BodyStarts, int BodyEnd, int TextLength)
{
    /// <summary>Sorted local positions of the '|' that stand for "\|" in table cells.</summary>
    internal int[] EscapedPipes { get; init; } = [];

    /// <summary>The indent columns of each line before stripping, indexed like LocalStarts.</summary>
    internal int[]? ParagraphIndentColumns { get; init; }

    internal static LithoLineMap Contiguous(int start, int length) => new([0], [start], start + length, length);

    internal int Global(int local)
    {
        var line = Array.BinarySearch(LocalStarts, local);
        if (line < 0) line = ~line - 1;
        if (line < 0) line = 0;
        return BodyStarts[line] + local - LocalStarts[line] + PipesBetween(LocalStarts[line], local);
    }

    internal int GlobalEnd(int localEnd) => localEnd <= 0 ? Global(0) : Global(localEnd - 1) + UnitLength(localEnd - 1);

    internal int UnitLength(int local) => Array.BinarySearch(EscapedPipes, local) >= 0 ? 2 : 1;

    internal int RawLength(int from, int length) => length + PipesBetween(from, from + length);

    private int PipesBetween(int from, int to)
    {
        if (EscapedPipes.Length == 0 || to <= from) return 0;
        var low = Array.BinarySearch(EscapedPipes, from);
        var high = Array.BinarySearch(EscapedPipes, to);
        return (high < 0 ? ~high : high) - (low < 0 ? ~low : low);
    }
}
