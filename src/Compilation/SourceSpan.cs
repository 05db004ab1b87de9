namespace Velbenia.Compilation;

/// <summary>
/// A half-open span of the Markdown body; End is set with Start so that `with` can move both.
/// </summary>
internal readonly record struct SourceSpan
{
    internal SourceSpan(int start, int length)
    {
        Start = start;
        End = checked(start + length);
    }

    internal int Start { get; init; }
    internal int End { get; init; }
    internal int Length => End - Start;
}
