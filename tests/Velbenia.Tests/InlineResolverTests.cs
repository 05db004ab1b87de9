/*
 * Exercises the inline phase, which turns raw paragraph, heading and table-cell text into
 * emphasis, code, links, autolinks, HTML, breaks, extensions and footnote references. Some helpers
 * hand-build a paragraph and resolve it alone. Others run the block parser and then the resolver
 * over a whole body, because the resolver only fills in inlines for the raw blocks it is given.
 * Raw and RawOf check that each span and projection maps back to the exact source characters, even
 * across escapes, entities and quote prefixes.
 */
using Velbenia.Compilation;

namespace Velbenia.Tests;

public class InlineResolverTests
{
    /// <summary>
    /// Tests vary only the nesting limit (third argument) and the profile (fifth). A null profile
    /// gives the default one, in which strikethrough and math are on.
    /// </summary>
    private static MdParseContext Context(string? profile = null, int nesting = 200) =>
        new(new MdOptions(1_048_576, 131_072, nesting, 16_777_216, profile, 1), default);

    /// <summary>A hand-built paragraph whose local text is its body text.</summary>
    private static LithoParagraph Paragraph(string text)
    {
        // Line starts are 0 plus each index after a newline, so "a \nb" gives [0, 3]. The same
        // array serves as local and raw starts, which makes local offsets equal body offsets.
        var starts = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++) if (text[i] == '\n') starts.Add(i + 1);
        return new LithoParagraph([new LithoRawText(text, new LithoLineMap([.. starts], [.. starts], text.Length, text.Length))], new SourceSpan(0, text.Length));
    }

    /// <summary>
    /// Resolves the lone paragraph with no footnote state or reuse, then casts the first result
    /// back to read its inlines.
    /// </summary>
    private static IReadOnlyList<LithoInline> Inlines(string text, MdParseContext? context = null, MdFootnoteState? footnotes = null) =>
        ((LithoParagraph)MdInlineResolver.Resolve([Paragraph(text)], context ?? Context(), footnotes, null)[0]).Inlines;

    /// <summary>Both phases over a body; the inlines of the first paragraph, also inside a quote.</summary>
    private static IReadOnlyList<LithoInline> Both(string body, string? profile = null)
    {
        var context = Context(profile);
        var blocks = MdInlineResolver.Resolve(MdBlockParser.Parse(body, context, null, null), context, null, null);
        return First(blocks).Inlines;

        // Searches depth-first: a paragraph is taken directly, a quote is searched through its
        // children, other blocks are skipped, and the first hit wins.
        static LithoParagraph First(IReadOnlyList<LithoBlock> blocks) =>
            blocks.Select(block => block as LithoParagraph ?? (block is LithoQuote quote ? First(quote.Children) : null)).First(block => block is not null)!;
    }

    private static string Raw(string body, SourceSpan span) => body[span.Start..span.End];

    /// <summary>
    /// Maps one local character through the leaf's projection and joins the raw fragments, so a
    /// decoded character comes back as its whole escape or entity.
    /// </summary>
    private static string RawOf(string body, LithoInline leaf, int index)
    {
        var mapped = MdSourceMapping.Map(leaf.Projection!, new MdRawRange(index, 1));
        return string.Concat(mapped.RawFragments.Select(span => body.Substring(span.Start, span.Length)));
    }

    [Fact]
    public void MixedSentenceGivesEveryKindInOrderAndMapsBack()
    {
        const string text = "Some *em*, **strong**, `code`, [link](http://x.example \"T\"), ![img](i.png), <http://auto.example>, \\*not em\\*, &amp; and &#42;.\n";
        var inlines = Both(text);
        Assert.Equal(
            ["LithoEmphasis", "LithoEmphasis", "LithoCodeSpan", "LithoLink", "LithoLink", "LithoAutolink"],
            inlines.Where(inline => inline is not LithoText).Select(inline => inline.GetType().Name));
        Assert.Equal([1, 2], inlines.OfType<LithoEmphasis>().Select(emphasis => emphasis.Level));
        var links = inlines.OfType<LithoLink>().ToArray();
        Assert.Equal(("http://x.example", "T", false, "link"), (links[0].Url, links[0].Title, links[0].Image, ((LithoText)links[0].Label[0]).Text));
        Assert.Equal("http://x.example", Raw(text, links[0].LinkSyntax!.Target!.Value));
        Assert.Equal((MdLinkKind.Inline, "i.png", true, "![img](i.png)"), (links[1].LinkSyntax!.Kind, links[1].Url, links[1].Image, Raw(text, links[1].Span)));
        Assert.Equal("<http://auto.example>", Raw(text, inlines.OfType<LithoAutolink>().Single().Span));

        // Decoding shortens the text, since each "\\*" and each entity becomes one character. Yet
        // every decoded character must map back to its whole source sequence; the star just before
        // the final period comes from "&#42;".
        var last = (LithoText)inlines[^1];
        Assert.Equal(", *not em*, & and *.", last.Text);
        Assert.Equal(@", \*not em\*, &amp; and &#42;.", Raw(text, last.Span));
        for (var i = 0; i < last.Text.Length; i++)
            Assert.Equal(last.Text[i] switch { '&' => "&amp;", '*' when i == last.Text.Length - 2 => "&#42;", '*' => "\\*", var c => c.ToString() }, RawOf(text, last, i));
        var amp = MdSourceMapping.Map(last.Projection!, new MdRawRange(last.Text.IndexOf('&'), 1));
        // An entity is mapped as one atomic unit, so its character yields the single 5-character
        // fragment "&amp;".
        Assert.Equal((MdMappingPrecision.Atomic, 5), (amp.Precision, amp.RawFragments.Single().Length));
    }

    [Fact]
    public void ReferencesResolveFullCollapsedAndShortcutAndOthersStayUnresolved()
    {
        // The full reference "[a][REF]" matches the definition "[ref]" regardless of case. The
        // collapsed "[b][]" uses its own text, and the shortcut "[ref]" stands alone. None of them
        // has a target span of its own.
        var links = Both("[a][REF] and [b][] and [ref]\n\n[ref]: /u\n[b]: /v\n").OfType<LithoLink>().ToArray();
        Assert.Equal(["/u", "/v", "/u"], links.Select(link => link.Url));
        Assert.Equal(["REF", "b", "ref"], links.Select(link => link.LinkSyntax!.ReferenceLabel));
        Assert.All(links, link => Assert.Equal((MdLinkKind.ReferenceUse, null), (link.LinkSyntax!.Kind, link.LinkSyntax.Target)));
        // Labels match under full case folding, which leaves Cherokee capitals as they are.
        Assert.All(new[] { "[\uAB70]\n\n[\u13A0]: /u\n", "[\u13A0]\n\n[\uAB70]: /u\n", "[\u1E9E]\n\n[SS]: /u\n" },
            body => Assert.Equal("/u", Assert.IsType<LithoLink>(Both(body)[0]).Url));

        // An undefined shortcut stays literal text with its brackets and records the bare label;
        // it spans all 9 source characters.
        var text = Assert.IsType<LithoText>(Both("[nothing] here\n")[0]);
        Assert.Equal(("[nothing]", "nothing", 0, 9), (text.Text, text.UnresolvedReference, text.Span.Start, text.Span.End));
        // A full reference to nothing is no link even though its text is defined.
        Assert.DoesNotContain(Both("[ref][nothing]\n\n[ref]: /u\n"), inline => inline is LithoLink);
    }

    [Fact]
    public void LineEndingsGiveSoftAndHardBreaksOverPrefixedLines()
    {
        // In "line one  \n" the spaces sit at 8 and 9, so the hard break spans only the newline,
        // from 10 to 11.
        var hard = Assert.IsType<LithoLineBreak>(Both("line one  \nline two\n")[1]);
        Assert.Equal((true, 10, 11), (hard.Hard, hard.Span.Start, hard.Span.End));
        // Each line sits after a two-character prefix "> ".
        const string body = "> line one  \n> line\\\n> &copy;\n";
        var inlines = Both(body);
        var breaks = inlines.OfType<LithoLineBreak>().ToArray();
        Assert.Equal([true, true], breaks.Select(item => item.Hard));
        // Trailing spaces give a break span of just the newline, while a backslash break also
        // takes the backslash; the "> " prefixes belong to neither.
        Assert.Equal(["\n", "\\\n"], breaks.Select(item => Raw(body, item.Span)));
        Assert.Equal("line one", Raw(body, inlines[0].Span));
        Assert.Equal("&copy;", RawOf(body, inlines[^1], 0));
        // One trailing space is not enough for a hard break, so the newline becomes a soft break
        // after the text "a".
        Assert.IsType<LithoLineBreak>(Inlines("a \nb")[1]);
        Assert.False(((LithoLineBreak)Inlines("a \nb")[1]).Hard);
    }

    [Fact]
    public void EmphasisFollowsDelimiterRunRules()
    {
        // Renders emphasis as tags and text as itself, so each case compares as one string; any
        // other inline shows as "?".
        static string Shape(IReadOnlyList<LithoInline> inlines) => string.Concat(inlines.Select(inline => inline switch
        {
            LithoEmphasis emphasis => (emphasis.Level == 1 ? "<em>" : "<strong>") + Shape(emphasis.Children) + (emphasis.Level == 1 ? "</em>" : "</strong>"),
            LithoText text => text.Text,
            _ => "?",
        }));
        Assert.Equal("<em><strong>a</strong> b</em>", Shape(Both("***a** b*\n")));
        // A star followed by a space cannot open emphasis, so that line stays text. Stars between
        // digits can open and close, but underscores inside words cannot.
        Assert.Equal("a * foo bar*", Shape(Inlines("a * foo bar*")));
        Assert.Equal("5<em>6</em>78", Shape(Inlines("5*6*78")));
        Assert.Equal("foo_bar_ <em>foo_bar</em>", Shape(Inlines("foo_bar_ _foo_bar_")));
        // In "*foo**bar*" the inner "**" cannot pair with the single closing star and stays text.
        // Inside the second emphasis, "**bar**" pairs as strong.
        Assert.Equal("<em>foo**bar</em> <em>foo<strong>bar</strong>baz</em>", Shape(Inlines("*foo**bar* *foo**bar**baz*")));
        var strong = (LithoEmphasis)Inlines("x**y**")[1];
        Assert.Equal((1, 6), (strong.Span.Start, strong.Span.End));
    }

    [Fact]
    public void CodeSpansMatchEqualRunsAndStripOneSpace()
    {
        // A closer must be as long as its opener, one space is stripped from each side, and a
        // newline inside code becomes a space. So a lone "``" between single backticks is content.
        var code = Inlines("`` a ` b `` and ` `` ` and `x\ny`").OfType<LithoCodeSpan>().ToArray();
        Assert.Equal(["a ` b", "``", "x y"], code.Select(item => item.Code));
        Assert.Equal("a", RawOf("`` a ` b ``", code[0], 0));
        // An unmatched run is text, and what follows is parsed on.
        var rest = Inlines("```foo`` *a*");
        Assert.Equal("```foo`` ", ((LithoText)rest[0]).Text);
        Assert.IsType<LithoEmphasis>(rest[1]);
    }

    [Fact]
    public void InlineDestinationsTakeAngleBracketsNestedParensAndDecodedTitles()
    {
        const string text = "[a](<my uri>) [b](x(y(z))) [c](/u \"t &quot;\\\"\")";
        var links = Inlines(text).OfType<LithoLink>().ToArray();
        // Angle brackets allow a space and are left out of the target span. Parentheses must
        // balance, so "x(y(z))" is kept whole while "x(y" gives no link. Titles decode both
        // entities and backslash escapes.
        Assert.Equal(["my uri", "x(y(z))", "/u"], links.Select(link => link.Url));
        Assert.Equal("my uri", Raw(text, links[0].LinkSyntax!.Target!.Value));
        Assert.Equal("t \"\"", links[2].Title);
        Assert.DoesNotContain(Inlines("[a](x(y)"), inline => inline is LithoLink);
        // Links may not contain links; images may.
        Assert.Equal("[a ", ((LithoText)Inlines("[a [b](c)](d)")[0]).Text);
        Assert.IsType<LithoLink>(((LithoLink)Inlines("![a [b](c)](d)")[0]).Label[1]);
    }

    [Fact]
    public void AngleBracketsGiveAutolinksOrHtml()
    {
        // An email address gains a "mailto:" href, while its projection keeps the visible address.
        // "a+b:c" is taken as a scheme URI. "<foo.bar>" stays text.
        var inlines = Inlines("<foo@bar.example.com> <a+b:c> <foo.bar> <span class=\"x\"> <!-- c -->");
        var autolinks = inlines.OfType<LithoAutolink>().ToArray();
        Assert.Equal(["mailto:foo@bar.example.com", "a+b:c"], autolinks.Select(link => link.Href));
        Assert.Equal("foo@bar.example.com", autolinks[0].Projection!.Text);
        Assert.Equal(["<span class=\"x\">", "<!-- c -->"], inlines.OfType<LithoHtmlInline>().Select(html => html.Text));
        Assert.Contains(inlines, inline => inline is LithoText { Text: " <foo.bar> " });
    }

    [Fact]
    public void ExtensionsDependOnProfile()
    {
        // The default profile turns "~~" into strikethrough and "$x^2$" into math, while "$5 and
        // $6" stays text. The CommonMark profile leaves the whole line as one text run.
        var inlines = Both("~~gone~~ and $x^2$ but $5 and $6\n");
        Assert.IsType<LithoStrike>(inlines[0]);
        Assert.Equal("x^2", Assert.IsType<LithoMathInline>(inlines[2]).Content);
        Assert.Equal(" but $5 and $6", ((LithoText)inlines[3]).Text);
        var plain = Assert.IsType<LithoText>(Assert.Single(Both("~~gone~~ and $x^2$ but $5 and $6\n", MdOptions.CommonMarkProfile)));
        Assert.Equal("~~gone~~ and $x^2$ but $5 and $6", plain.Text);
    }

    [Fact]
    public void FootnoteMarkersBecomeNumberedReferences()
    {
        var context = Context(MdOptions.DocsProfile);
        var footnotes = new MdFootnoteState();
        // Defining "note" lets "[^Note]" match regardless of case and take number 1; "[^x]" has no
        // definition, so it gets no number.
        footnotes.Define("note", new SourceSpan(100, 4), context);
        var references = Inlines("a[^Note] b[^x]", context, footnotes).OfType<LithoFootnoteReference>().ToArray();
        Assert.Equal([1, null], references.Select(reference => reference.Number));
        // The reference spans "[^Note]" from 1 to 8, and its label "Note" spans 3 to 7.
        Assert.Equal((1, 8, 3, 7), (references[0].Span.Start, references[0].Span.End, references[0].LabelSpan.Start, references[0].LabelSpan.End));
    }

    [Fact]
    public void InlineNestingIsBounded()
    {
        // With a nesting limit of 4, eight stars on each side still resolve to one inline. Ten on
        // each side throw a resource limit with reason "nesting" instead of returning.
        Assert.Single(Inlines("********a********", Context(nesting: 4)));
        Assert.Equal("nesting", Assert.Throws<MdResourceLimit>(() => Inlines("**********a**********", Context(nesting: 4))).Reason);
    }

    [Fact]
    public void ResolveWalksContainersCellsAndReuse()
    {
        var paragraph = Paragraph("*x*");
        // The cell's local "a|b" stands for the body "a\\|b".
        var cell = new LithoRawText("a|b", new LithoLineMap([0], [0], 4, 3) { EscapedPipes = [1] });
        var heading = new LithoHeading(1, [new LithoRawText("`h`", LithoLineMap.Contiguous(0, 3))], new SourceSpan(0, 3));
        var list = new LithoList(false, 1, [new LithoItem([paragraph], null, new SourceSpan(0, 3))], true, new SourceSpan(0, 3));
        // Resolution descends through quotes, lists and items into paragraphs and headings, and
        // into table cells, rebuilding each container around resolved children.
        var blocks = MdInlineResolver.Resolve([new LithoQuote([list, heading], default), new LithoTable([[[cell]]], null, default)], Context(), null, null);
        var quote = (LithoQuote)blocks[0];
        var resolved = (LithoParagraph)((LithoList)quote.Children[0]).Items[0].Children[0];
        Assert.IsType<LithoEmphasis>(Assert.Single(resolved.Inlines));
        // The resolved paragraph keeps the raw inline it was built from as RawContent.
        Assert.Same(paragraph.Inlines[0], resolved.RawContent);
        Assert.IsType<LithoCodeSpan>(Assert.Single(((LithoHeading)quote.Children[1]).Inlines));
        var cellText = (LithoText)((LithoTable)blocks[1]).Rows[0][0][0];
        // The cell's local text has 3 characters but its raw end is 4, and the pipe at local index
        // 1 maps back to both characters of "\\|".
        Assert.Equal(("a|b", 4, "\\|"), (cellText.Text, cellText.Span.End, RawOf("a\\|b", cellText, 1)));

        var plain = Paragraph("plain words");
        var first = Context();
        var capture = new MdParagraphReuse();
        // Capturing the raw paragraph lets the first resolution record its result as a reusable
        // fragment.
        capture.CaptureRaw(plain, 1, first, 0, 0);
        var resolvedPlain = MdInlineResolver.Resolve([plain], first, null, capture)[0];
        var second = Context();
        var replay = new MdParagraphReuse(capture.Fragments);
        // Replaying the fragments in a fresh context returns the identical object and charges the
        // same scan units and output items as the first run.
        Assert.Same(resolvedPlain, MdInlineResolver.Resolve([plain], second, null, replay)[0]);
        Assert.Equal((1, first.ScanUnits, first.OutputItems), (replay.ReusedBlocks, second.ScanUnits, second.OutputItems));
        // Rebasing by 4 moves the paragraph and its inline together, so both spans start at 4 and
        // keep 11 as their second value.
        var moved = capture.Fragments[0].Rebase(4, default)!.Resolved!;
        Assert.Equal((new SourceSpan(4, 11), new SourceSpan(4, 11)), (moved.Span, moved.Inlines[0].Span));
    }
}
