namespace Velbenia.Compilation;

/// <summary>
/// Block phase: body lines into Litho blocks, with paragraph, heading and table-cell text left as
/// LithoRawText, and reference definitions registered in the context.
/// </summary>
internal static class MdBlockParser
{
    internal static IReadOnlyList<LithoBlock> Parse(string body, MdParseContext context, MdFootnoteState? footnotes, MdParagraphReuse? reuse)
        => throw new NotImplementedException();
}
