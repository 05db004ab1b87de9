/*
 * Tests for MdBlockParser that turn bodies into Litho block trees and compare them with a compact
 * Shape string. They cover CommonMark block rules, the profile-dependent extensions, reference
 * definitions, fence syntax spans, footnotes, nesting limits and paragraph reuse. Parse builds a
 * fresh MdParseContext per call and runs CheckMaps on every result, so each test also checks that
 * raw text maps back to exact body offsets. The context also collects reference definitions, which
 * several tests read after parsing.
 */
using System.Text;
using Velbenia.Compilation;

namespace Velbenia.Tests;

public class BlockParserTests
{
    /// <summary>
    /// The sample combines a lazy quote line, task items, an ordered list, a fence with info, a
    /// pipe table, a ":::note" admonition and a titled reference definition. The definition adds no
    /// block, only context entries.
    /// </summary>
    private const string Sample = "# Title\n\n> quote\nlazy\n\n- [x] done\n- [ ] todo\n\n1. one\n2. two\n\n```cs\ncode\n```\n\n"
        + "| a | b |\n|---|---|\n| 1 | 2 |\n\n:::note\nInside\n:::\n\n[ref]: http://x.example \"T\"\n";

    /// <summary>
    /// Only the profile and the nesting depth vary between tests; the other option values stay
    /// fixed. A null profile keeps the extensions such as tables, task items and admonitions.
    /// </summary>
    private static MdParseContext Context(string? profile = null, int depth = 200)
        => new(new MdOptions(1_048_576, 131_072, depth, 16_777_216, profile, 1), default);

    /// <summary>
    /// Footnote state is created only when the options enable footnotes. Passing null for the last
    /// argument turns off paragraph reuse.
    /// </summary>
    private static IReadOnlyList<LithoBlock> Parse(string body, MdParseContext? context = null)
    {
        context ??= Context();
        var blocks = MdBlockParser.Parse(body, context, context.Options.HasFootnotes ? new MdFootnoteState() : null, null);
        CheckMaps(body, blocks);
        return blocks;
    }

    [Fact]
    public void SampleGivesBlocksInOrderWithExactLineMaps()
    {
        var context = Context();
        var blocks = Parse(Sample, context);

        // Seven blocks appear for eight constructs, because the reference definition is consumed
        // into the context. "+" and "-" mark checked and unchecked task items.
        Assert.Equal("H1:Title Q[P:quote/lazy] UL[I+[P:done] I-[P:todo]] OL1[I[P:one] I[P:two]] C(cs):code/ "
            + "T[a|b/1|2] note[P:Inside]", Shape(blocks));
        var table = Assert.IsType<LithoTable>(blocks[5]);
        Assert.Equal(2, table.Rows.Count);
        // CellSpans is indexed by row, so entry 1 is the body row, and its spans cut "1" and "2"
        // out of the sample.
        Assert.Equal(new[] { "1", "2" }, table.CellSpans![1].Select(span => Sample[span.Start..span.End]));
        Assert.Equal(":::note\nInside\n:::", Sample[blocks[6].Span.Start..blocks[6].Span.End]);
        // Besides the resolved reference, Definitions keeps the whole definition span and the
        // destination span, so edits can locate the source.
        Assert.Equal(new LithoReference("http://x.example", "T"), context.References["ref"]);
        var definition = Assert.Single(context.Definitions);
        Assert.Equal("[ref]: http://x.example \"T\"", Sample.Substring(definition.RawSpan.Start, definition.RawSpan.Length));
        Assert.Equal("http://x.example", Sample.Substring(definition.DestinationSpan!.Value.Start, definition.DestinationSpan.Value.Length));
    }

    [Fact]
    public void CommonMarkProfileHasNoExtensions()
    {
        // Under this profile the task boxes, table rows and admonition fences stay plain paragraph
        // text.
        var blocks = Parse(Sample, Context("commonmark/0.31.2"));

        Assert.Equal("H1:Title Q[P:quote/lazy] UL[I[P:[x] done] I[P:[ ] todo]] OL1[I[P:one] I[P:two]] C(cs):code/ "
            + "P:| a | b |/|---|---|/| 1 | 2 | P::::note/Inside/:::", Shape(blocks));
    }

    /// <summary>
    /// Each case pairs a body with its expected Shape. In "- foo\n\n\t\tbar" the item content
    /// starts at column 2 and two tabs reach column 8, which leaves 6 columns: 4 open indented code
    /// and 2 remain as "  bar".
    /// </summary>
    [Theory]
    [InlineData("> a\nb\n", "Q[P:a/b]")] // lazy continuation
    [InlineData("> a\n---\n- b\n", "Q[P:a] HR UL[I[P:b]]")] // a break or list item is no lazy line
    [InlineData(" > a\n    > b\n", "Q[P:a/> b]")] // an indented line cannot interrupt a paragraph
    [InlineData("a\nb\n---\n* * *\n", "H2:a/b HR")] // setext heading versus thematic break
    [InlineData("[a]: /u\n---\n", "HR")] // a paragraph of definitions is no setext content
    [InlineData("- a\n- b\n\n- c\n", "UL~[I[P:a] I[P:b] I[P:c]]")] // blank line between items
    [InlineData("- a\n  - b\n\n    c\n- d\n", "UL[I[P:a UL~[I[P:b P:c]]] I[P:d]]")] // blank line inside a nested item
    [InlineData("- a\n  ```\n  b\n\n  ```\n- c\n", "UL[I[P:a C:b//] I[P:c]]")] // blank line inside a fence keeps it tight
    [InlineData("- [x]:\n  /u\n- b\n", "UL[I[] I[P:b]]")] // a definition over two lines keeps it tight
    [InlineData("- a\n\n  [x]: /u\n- b\n", "UL~[I[P:a] I[P:b]]")] // but not a blank line before it
    [InlineData("a\n2. b\n*\n\n  c\n", "P:a/2. b/* P:c")] // only "1." and non-empty items interrupt a paragraph
    [InlineData("<div>\na\n\nb\n", "HTML:<div>/a/ P:b")] // kind 6 ends at a blank line
    [InlineData("<pre>\na\n\nb</pre> c\nd\n", "HTML:<pre>/a//b</pre> c/ P:d")] // kind 1 ends on its end tag's line
    [InlineData("p\n<span a='1'>\n\n<span a='1'>\nq\n", "P:p/<span a='1'> HTML:<span a='1'>/q/")] // kind 7 cannot interrupt
    [InlineData("</SCRIPT>  \n*a*\n", "HTML:</SCRIPT>  /*a*/")] // a closing raw-text tag is kind 7
    [InlineData("```\ncode\n\n", "C:code//")] // unclosed fence runs to the end
    [InlineData("> ```\n> a\nb\n", "Q[C:a/] P:b")] // or to the end of its container
    [InlineData("- foo\n\n\t\tbar\n", "UL~[I[P:foo C:  bar/]]")] // tab stops of four columns
    [InlineData(">\t\tfoo\n", "Q[C:  foo/]")] // a tab split by the quote prefix
    [InlineData("    a\n  \tb\n  c\n", "C:a/b/ P:c")]
    [InlineData(":::tip\n> q\n:::\n::: x\n::::note\ni\n::::\n:::\n", "tip[Q[P:q]] dir:x[note[P:i]]")]
    [InlineData("$$\nx\n\ny\n$$\n| a |\n|:-:|\nb \\| c\n", "M:x//y T[a/b | c]")]
    [InlineData("| a |\n|---|\n| b |\n    c\n", "T[a/b] C:c/")] // an indented line after a table is code
    public void BuildsBlocksByTheRules(string body, string expected)
        => Assert.Equal(expected, Shape(Parse(body)));

    [Fact]
    public void FenceSyntaxKeepsMarkersInfoAndContent()
    {
        // The first fence sits in a quote with info "ruby&amp; x". The second opens at indent 2
        // and is never closed.
        const string body = "> ```  ruby&amp; x\n> a\n>   ```\n  ~~~\n \tb\n";
        var blocks = Parse(body);

        var closed = (LithoCode)((LithoQuote)blocks[0]).Children[0];
        var fence = closed.FenceSyntax!;
        // Info is the first info word with the entity decoded ("ruby&"), and InfoText is the whole
        // decoded info string.
        Assert.Equal(("ruby&", "ruby& x", "a\n"), (closed.Info, fence.InfoText, closed.Text));
        // Content is a raw span, so it still includes the "> " quote prefix that the decoded Text
        // drops.
        Assert.Equal(new[] { "```", "ruby&amp; x", "> a\n", "```" },
            new[] { fence.Opening, fence.Info!.Value, fence.Content, fence.Closing!.Value }.Select(span => body[span.Start..span.End]));
        var open = (LithoCode)blocks[1];
        // The fence indent of 2 is removed from " \tb". The space takes one column and the tab
        // fills columns 1 to 4, so 2 columns are left and the text becomes "  b\n".
        Assert.Equal("  b\n", open.Text);
        Assert.Null(open.Info);
        Assert.Null(open.FenceSyntax!.Closing);
        Assert.Equal(" \tb\n", body[open.FenceSyntax.Content.Start..open.FenceSyntax.Content.End]);
    }

    [Fact]
    public void ReferenceDefinitionsFirstWinsAndInvalidLabelsStayText()
    {
        // Labels match case-insensitively, so "[FOO]" repeats "[Foo]" and the first definition
        // wins. "[]" is an empty label, and "[b]" has text after its title. Both of these stay
        // paragraphs.
        const string body = "[Foo]: /u \"t\"\n[FOO]: /v\n[]: /w\n\n[a\\]]:\n  <b c>\n  'x'\n[b]: /u 'bad' x\n";
        var context = Context();
        var blocks = Parse(body, context);

        Assert.Equal("P:[]: /w P:[b]: /u 'bad' x", Shape(blocks));
        Assert.Equal(new LithoReference("/u", "t"), context.References["foo"]);
        // References are keyed by the normalized label ("foo"), while Definitions keeps every
        // definition in source order with its label as written, the ignored duplicate included.
        Assert.Equal(new LithoReference("b c", "x"), context.References["a\\]"]);
        Assert.Equal(new[] { "Foo", "FOO", "a\\]" }, context.Definitions.Select(definition => definition.Label));
        Assert.Equal("[a\\]]:\n  <b c>\n  'x'", body.Substring(context.Definitions[2].RawSpan.Start, context.Definitions[2].RawSpan.Length));
    }

    [Theory]
    [InlineData(">", "")]
    [InlineData(":::note\n", "")]
    [InlineData("- ", "x")]
    public void NestingPastTheLimitStops(string opener, string tail)
    {
        // Exactly the depth limit of 20 nested openers parses. One more throws MdResourceLimit
        // with reason "nesting". The list case appends "x" so each item has content.
        Parse(string.Concat(Enumerable.Repeat(opener, 20)) + tail, Context(depth: 20));
        var error = Assert.Throws<MdResourceLimit>(() => Parse(string.Concat(Enumerable.Repeat(opener, 21)) + tail, Context(depth: 20)));
        Assert.Equal("nesting", error.Reason);
    }

    [Fact]
    public void FootnoteDefinitionsOnlyWithFootnotes()
    {
        const string body = "[^1]: a\n    b\n[^1]: c\n";
        // With the footnote profile, the indented "b" continues the first definition, and the
        // repeated label is kept but marked duplicate with "!".
        Assert.Equal("fn:1[P:a/b] fn:1![P:c]", Shape(Parse(body, Context("velbenia-docs/2"))));
        // Without footnotes, the first line is taken as an ordinary reference definition, so only
        // "b" and the last line remain as paragraph text.
        Assert.Equal("P:b/[^1]: c", Shape(Parse(body)));
    }

    [Fact]
    public void ReplayedParagraphsKeepBlocksAndTotals()
    {
        // Top-level paragraphs start at offsets 0 ("One") and 10 ("Two words"), after "One\n\n-
        // x\n\n". The "x" inside the list item is not recorded.
        const string body = "One\n\n- x\n\nTwo words\n";
        var (first, context) = (new MdParagraphReuse(), Context());
        MdBlockParser.Parse(body, context, null, first);
        // The second run gets the fragments recorded by the first, so it can replay them instead
        // of reparsing.
        var (second, replay) = (new MdParagraphReuse(first.Fragments), Context());
        var blocks = MdBlockParser.Parse(body, replay, null, second);

        Assert.Equal(new[] { 0, 10 }, first.Fragments.Keys.Order());
        // Replay hands back the recorded block object itself, and the scan and output counters
        // match a normal parse, so resource totals stay the same.
        Assert.Same(first.Fragments[10].Raw, blocks[2]);
        Assert.Equal((context.ScanUnits, context.OutputItems), (replay.ScanUnits, replay.OutputItems));
    }

    /// <summary>Every raw text character maps back to its body character; Linear fence segments copy the body.</summary>
    private static void CheckMaps(string body, IReadOnlyList<LithoBlock> blocks)
    {
        // For each raw text the map must cover the full text length and end at the recorded body
        // end. Each non-newline character must equal the last body character of its source unit.
        // For example, an escaped "\|" in a table cell is one unit of length 2 whose last
        // character is "|".
        foreach (var node in Walk(blocks))
        {
            IEnumerable<LithoInline> raws = node switch
            {
                LithoParagraph paragraph => paragraph.Inlines,
                LithoHeading heading => heading.Inlines,
                LithoTable table => table.Rows.SelectMany(row => row.SelectMany(cell => cell)),
                _ => [],
            };
            foreach (var raw in raws.Cast<LithoRawText>())
            {
                var map = raw.Map;
                Assert.Equal(raw.Text.Length, map.TextLength);
                Assert.Equal(map.BodyEnd, map.GlobalEnd(raw.Text.Length));
                for (var index = 0; index < raw.Text.Length; index++)
                    if (raw.Text[index] != '\n')
                        Assert.Equal(raw.Text[index], body[map.Global(index) + map.UnitLength(index) - 1]);
            }
            // Linear segments of fence text must copy the body exactly. Other segment kinds are
            // not held to this rule.
            if (node is LithoCode { FenceSyntax: { } fence })
                foreach (var segment in fence.Text.SourceSegments.Where(segment => segment.Kind == MdSegmentKind.Linear))
                    Assert.Equal(fence.Text.Text.Substring(segment.DecodedSpan.Start, segment.DecodedSpan.Length),
                        body.Substring(segment.RawSpan!.Value.Start, segment.RawSpan.Value.Length));
        }
    }

    /// <summary>
    /// Pre-order walk: each node comes before its descendants, so CheckMaps visits every nested
    /// block.
    /// </summary>
    private static IEnumerable<LithoNode> Walk(IEnumerable<LithoNode> nodes)
        => nodes.SelectMany(node => Walk(Children(node)).Prepend(node));

    /// <summary>
    /// Only container blocks return children. Leaves such as paragraphs, code and tables give an
    /// empty sequence.
    /// </summary>
    private static IEnumerable<LithoNode> Children(LithoNode node) => node switch
    {
        LithoQuote quote => quote.Children,
        LithoList list => list.Items,
        LithoItem item => item.Children,
        LithoAdmonition admonition => admonition.Children,
        LithoDirective directive => directive.Children,
        LithoFootnoteDefinition footnote => footnote.Children,
        _ => [],
    };

    /// <summary>A compact picture of the tree; '/' stands for a line break, '~' marks a loose list.</summary>
    private static string Shape(IEnumerable<LithoNode> nodes) => string.Join(" ", nodes.Select(node => node switch
    {
        LithoParagraph paragraph => "P:" + Text(paragraph.Inlines),
        LithoHeading heading => $"H{heading.Level}:" + Text(heading.Inlines),
        LithoCode code => "C" + (code.Info is null ? "" : $"({code.Info})") + ":" + code.Text.Replace('\n', '/'),
        LithoHtmlBlock html => "HTML:" + html.Text.Replace('\n', '/'),
        LithoMath math => "M:" + math.Content.Replace('\n', '/'),
        LithoBreak => "HR",
        LithoList list => (list.Ordered ? $"OL{list.Start}" : "UL") + (list.Tight ? "" : "~") + $"[{Shape(list.Items)}]",
        LithoItem item => "I" + item.Checked switch { true => "+", false => "-", _ => "" } + $"[{Shape(item.Children)}]",
        LithoTable table => "T[" + string.Join("/", table.Rows.Select(row => string.Join("|", row.Select(Text)))) + "]",
        LithoAdmonition admonition => $"{admonition.Kind}[{Shape(admonition.Children)}]",
        LithoDirective directive => $"dir:{directive.Name}[{Shape(directive.Children)}]",
        LithoFootnoteDefinition footnote => $"fn:{footnote.Label}" + (footnote.IsDuplicate ? "!" : "") + $"[{Shape(footnote.Children)}]",
        _ => $"Q[{Shape(Children(node))}]",
    }));

    /// <summary>
    /// Block parsing leaves inline text unparsed, so each paragraph, heading or cell must hold
    /// exactly one raw text inline. Any other shape fails the assertion.
    /// </summary>
    private static string Text(IReadOnlyList<LithoInline> inlines)
        => ((LithoRawText)Assert.Single(inlines)).Text.Replace('\n', '/');
}
