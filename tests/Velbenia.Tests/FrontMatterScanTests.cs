/*
 * Checks how ScanFrontMatter splits text into an opening delimiter, YAML, a closing delimiter and
 * a body. It also checks the state, status and diagnostics it reports when front matter is
 * terminated, unterminated or absent.
 */
using Velbenia;

namespace Velbenia.Tests;

public class FrontMatterScanTests
{
    [Fact]
    public void TerminatedFrontMatterSplitsHeaderAndBody()
    {
        // Spans are (start, length). Here "---" is at 0 for 3, "title: a\n" is at 4 for 9, the
        // closing "---" is at 13, and "# Hi\n" runs from 17 for 5.
        var result = MarkdownParser.ScanFrontMatter("---\ntitle: a\n---\n# Hi\n");

        Assert.Equal(MarkdownFrontMatterScanState.Terminated, result.State);
        Assert.Equal(MarkdownParseStatus.Success, result.Status);
        Assert.Equal(new RawSpan(0, 3), result.OpeningSpan);
        Assert.Equal(new RawSpan(4, 9), result.YamlSpan);
        Assert.Equal(new RawSpan(13, 3), result.ClosingSpan);
        Assert.Equal(new RawSpan(17, 5), result.BodySpan);
        Assert.Empty(result.Diagnostics);
    }

    [Fact]
    public void UnterminatedFrontMatterIsPartialWithOneDiagnostic()
    {
        var result = MarkdownParser.ScanFrontMatter("---\nx: 1\n");

        Assert.Equal(MarkdownFrontMatterScanState.Unterminated, result.State);
        Assert.Equal(MarkdownParseStatus.Partial, result.Status);
        Assert.Equal("LMD004", Assert.Single(result.Diagnostics).Id);
    }

    [Fact]
    public void TextWithoutOpeningDelimiterIsAllBody()
    {
        // With no leading delimiter, the whole five-character text is body.
        var result = MarkdownParser.ScanFrontMatter("# Hi\n");

        Assert.Equal(MarkdownFrontMatterScanState.Missing, result.State);
        Assert.Equal(new RawSpan(0, 5), result.BodySpan);
    }
}
