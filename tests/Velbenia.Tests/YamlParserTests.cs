/*
 * Tests for the YAML parser: typed scalars with exact raw text, projections from decoded values
 * back to raw offsets, block and flow styles, and how faults, limits, encoding errors and
 * cancellation are reported. Every check reads the YamlDocument that YamlParser.Parse or ParseUtf8
 * returns, through its status, root, diagnostics and node spans. A fault keeps what was parsed
 * before it and leaves the status Partial. A failure before parsing leaves no root and the status
 * Failed.
 */
namespace Velbenia.Tests;

public class YamlParserTests
{
    /// <summary>
    /// Finds an entry by its decoded key and throws unless exactly one entry has that key, so each
    /// test also checks that the key is present once.
    /// </summary>
    private static YamlNode Value(YamlDocument document, string key) =>
        document.Root!.Entries.Single(entry => entry.Key.Value == key).Value;

    [Fact]
    public void FrontMatterMappingHasTypedValuesAndExactRawText()
    {
        var document = YamlParser.Parse("title: Hello\ntags: [a, b]\ndraft: false\ncount: 3\n");

        Assert.Equal(MarkdownParseStatus.Success, document.Status);
        Assert.Equal(MarkdownYamlKind.Mapping, document.Root!.Kind);
        Assert.Equal(["title", "tags", "draft", "count"], document.Root.Entries.Select(entry => entry.Key.GetRawText()));
        var tags = Value(document, "tags");
        Assert.Equal(MarkdownYamlKind.Sequence, tags.Kind);
        Assert.Equal("[a, b]", tags.GetRawText());
        Assert.All(tags.Children, child => Assert.Equal((YamlScalarStyle.Plain, YamlScalarKind.String), (child.ScalarStyle, child.ScalarKind)));
        Assert.Equal(["a", "b"], tags.Children.Select(child => child.GetRawText()));
        Assert.Equal(("Hello", YamlScalarKind.String), (Value(document, "title").GetRawText(), Value(document, "title").ScalarKind));
        Assert.Equal(("false", YamlScalarKind.Boolean), (Value(document, "draft").GetRawText(), Value(document, "draft").ScalarKind));
        Assert.Equal(("3", YamlScalarKind.Integer), (Value(document, "count").GetRawText(), Value(document, "count").ScalarKind));
        // The root's raw text ends before the final line break.
        Assert.Equal("title: Hello\ntags: [a, b]\ndraft: false\ncount: 3", document.Root.GetRawText());
    }

    [Fact]
    public void DoubleQuotedEscapeMapsToItsTwoRawCharacters()
    {
        // The C# escape gives a raw backslash and t at offsets 5 and 6, and the parser decodes
        // them into a single tab character.
        var text = "a: \"x\\ty\"\n";
        var value = Value(YamlParser.Parse(text), "a");

        Assert.Equal("x\ty", value.Value);
        Assert.Equal(YamlScalarStyle.DoubleQuoted, value.ScalarStyle);
        // The tab is at offset 1 of the decoded value and maps back to two raw characters at
        // offset 5 of the whole text, so RawFragments is measured against the input and not the
        // scalar.
        var tab = value.Projection.Map(new RawSpan(1, 1));
        Assert.Equal(MarkdownMappingPrecision.Atomic, tab.Precision);
        Assert.Equal("\\t", text.Substring(tab.RawFragments.Single().Start, tab.RawFragments.Single().Length));
    }

    [Fact]
    public void LiteralBlockKeepsLinesAndClipsToOneFinalBreak()
    {
        var value = Value(YamlParser.Parse("body: |\n  line one\n  line two\n\n"), "body");

        // The trailing blank line is dropped, and only one final line break remains.
        Assert.Equal("line one\nline two\n", value.Value);
        Assert.Equal(YamlScalarStyle.Literal, value.ScalarStyle);
        Assert.Equal(YamlScalarKind.String, value.ScalarKind);
    }

    /// <summary>
    /// Each span marks the fault: 3 is the unclosed "[", 5 is the second "a", 9..13 is the
    /// over-indented "b: 1", and 3 is the tab character used as indentation.
    /// </summary>
    [Theory]
    [InlineData("a: [1, 2\n", YamlDiagnosticKind.Syntax, 3, 1)]
    [InlineData("a: 1\na: 2\n", YamlDiagnosticKind.DuplicateKey, 5, 1)]
    [InlineData("a: [x]\n  b: 1\n", YamlDiagnosticKind.Indentation, 9, 4)]
    [InlineData("a:\n\tb: 1\n", YamlDiagnosticKind.Indentation, 3, 1)]
    public void FaultIsReportedAtItsPositionAndKeepsTheRoot(string text, YamlDiagnosticKind kind, int start, int length)
    {
        var document = YamlParser.Parse(text);

        var diagnostic = Assert.Single(document.Diagnostics);
        Assert.Equal((kind, new RawSpan(start, length)), (diagnostic.Kind, diagnostic.RawSpan));
        Assert.Equal(MarkdownParseStatus.Partial, document.Status);
        Assert.Equal("a", document.Root!.Entries[0].Key.Value);
    }

    [Fact]
    public void UnclosedQuoteStopsBeforeTheNextKeyLine()
    {
        // The unclosed quote at offset 3 is reported, but the scalar ends at the line break, so
        // "b" is still parsed as its own integer entry.
        var document = YamlParser.Parse("a: 'x\nb: 2\n");

        Assert.Equal((YamlDiagnosticKind.Syntax, new RawSpan(3, 1)), (document.Diagnostics.Single().Kind, document.Diagnostics.Single().RawSpan));
        Assert.False(Value(document, "a").IsComplete);
        Assert.Equal(YamlScalarKind.Integer, Value(document, "b").ScalarKind);
    }

    [Fact]
    public void InvalidUtf8FailsAtTheBadByteAndKeepsTheBytes()
    {
        // The bytes are "a: " followed by 0xFF, which is never valid in UTF-8, and then a line
        // feed, so the diagnostic reports byte offset 3.
        byte[] bytes = [0x61, 0x3A, 0x20, 0xFF, 0x0A];

        var document = YamlParser.ParseUtf8(bytes);

        Assert.Equal(MarkdownParseStatus.Failed, document.Status);
        Assert.Null(document.Root);
        var diagnostic = Assert.Single(document.Diagnostics);
        Assert.Equal((YamlDiagnosticKind.Encoding, 3), (diagnostic.Kind, diagnostic.RawSpan.Start));
        Assert.True(document.HasOriginalUtf8);
        Assert.Equal(bytes, document.GetOriginalUtf8());
    }

    [Fact]
    public void FlowMappingTakesQuotedKeysNestedSequencesAndKeysWithoutValues()
    {
        // The key "c" has no value, so its value node is a Null scalar. The quoted key "b" keeps
        // its DoubleQuoted style.
        var root = YamlParser.Parse("{a: 1, \"b\": [x, y], c}").Root!;

        Assert.Equal(MarkdownYamlKind.Mapping, root.Kind);
        Assert.Equal(["a", "b", "c"], root.Entries.Select(entry => entry.Key.Value));
        Assert.Equal(YamlScalarStyle.DoubleQuoted, root.Entries[1].Key.ScalarStyle);
        Assert.Equal(["x", "y"], root.Entries[1].Value.Children.Select(child => child.Value));
        Assert.Equal(YamlScalarKind.Null, root.Entries[2].Value.ScalarKind);
    }

    [Fact]
    public void SingleQuotedDoubledQuoteIsOneAtomicApostrophe()
    {
        var value = YamlParser.Parse("'it''s'").Root!;

        Assert.Equal("it's", value.Value);
        // Decoded offset 2 is the apostrophe, which comes from the doubled quote at raw offsets 3
        // and 4.
        var apostrophe = value.Projection.Map(new RawSpan(2, 1));
        Assert.Equal((MarkdownMappingPrecision.Atomic, new RawSpan(3, 2)), (apostrophe.Precision, apostrophe.RawFragments.Single()));
    }

    [Fact]
    public void FoldedBlockJoinsLinesAndKeepsBlankLinesAsBreaks()
    {
        // Raw offset 7 is the line break after "one".
        var text = ">\n  one\n  two\n\n  three\n";
        var value = YamlParser.Parse(text).Root!;

        Assert.Equal("one two\nthree\n", value.Value);
        Assert.Equal(YamlScalarStyle.Folded, value.ScalarStyle);
        // Folding turns that line break into the space at decoded offset 3, so the space maps back
        // to it as one Atomic fragment. The blank line before "three" stays a line break.
        var space = value.Projection.Map(new RawSpan(3, 1));
        Assert.Equal((MarkdownMappingPrecision.Atomic, new RawSpan(7, 1)), (space.Precision, space.RawFragments.Single()));
    }

    [Theory]
    [InlineData("nesting", YamlDiagnosticKind.NestingLimit)]
    [InlineData("nodes", YamlDiagnosticKind.NodeLimit)]
    [InlineData("scalar", YamlDiagnosticKind.ScalarLimit)]
    [InlineData("scan", YamlDiagnosticKind.ScanLimit)]
    public void LimitStopsTheParseAndKeepsWhatWasParsed(string limit, YamlDiagnosticKind kind)
    {
        // Each limit is set low enough to be reached only after entry "a" is complete, somewhere
        // in "b" and its nested flow sequences. The test then checks that a single diagnostic is
        // reported, the root is marked incomplete, and "a" still holds "1".
        var options = limit switch
        {
            "nesting" => new YamlParseOptions(maxNestingDepth: 2),
            "nodes" => new YamlParseOptions(maxNodes: 4),
            "scalar" => new YamlParseOptions(maxScalarUtf16: 4),
            _ => new YamlParseOptions(maxScanUnits: 12),
        };

        var document = YamlParser.Parse("a: 1\nb: [[long value]]\nc: 3\n", options);

        Assert.Equal(kind, Assert.Single(document.Diagnostics).Kind);
        Assert.Equal(MarkdownParseStatus.Partial, document.Status);
        Assert.False(document.Root!.IsComplete);
        Assert.Equal("1", Value(document, "a").Value);
    }

    [Theory]
    [InlineData("title: Hello \n  world\n", 5, 1_000)]
    [InlineData("- x \n  y\n", 1_000, 10)]
    public void LimitInsideAFoldedPlainScalarStopsOnItsFirstLine(string text, int maxScalarUtf16, int maxScanUnits)
    {
        var document = YamlParser.Parse(text, new YamlParseOptions(maxScalarUtf16: maxScalarUtf16, maxScanUnits: maxScanUnits));

        Assert.Single(document.Diagnostics);
        Assert.Equal(MarkdownParseStatus.Partial, document.Status);
        // The root ends where the first line's trailing space begins, at offset 12 in the first
        // case and 3 in the second, so no part of the folded continuation is kept.
        Assert.Equal(text.IndexOf(" \n", StringComparison.Ordinal), document.Root!.RawSpan.Length);
    }

    [Fact]
    public void InputPastTheByteLimitFailsWithoutDecoding()
    {
        // The é takes two bytes in UTF-8, so the input is 5 bytes and already exceeds the 4-byte
        // limit.
        var document = YamlParser.ParseUtf8("a: é"u8.ToArray(), new YamlParseOptions(maxInputBytes: 4));

        Assert.Equal(YamlDiagnosticKind.InputLimit, Assert.Single(document.Diagnostics).Kind);
        Assert.Equal(MarkdownParseStatus.Failed, document.Status);
    }

    [Fact]
    public void CanceledTokenGivesOneCanceledDiagnosticWithoutThrowing()
    {
        using var source = new CancellationTokenSource();
        // The token is canceled before the parse starts, so the parse returns a failed document
        // with no root.
        source.Cancel();

        var document = YamlParser.Parse("a: 1\n", cancellationToken: source.Token);

        Assert.Equal(YamlDiagnosticKind.Canceled, Assert.Single(document.Diagnostics).Kind);
        Assert.Null(document.Root);
        Assert.Equal(MarkdownParseStatus.Failed, document.Status);
    }

    [Fact]
    public void AnchorIsUnsupportedButItsNodeStillParses()
    {
        var document = YamlParser.Parse("a: &x 1\n");

        var diagnostic = Assert.Single(document.Diagnostics);
        // The anchor "&x" at offsets 3..5 is reported as unsupported, but the scalar after it is
        // still read as an integer.
        Assert.Equal((YamlDiagnosticKind.Unsupported, new RawSpan(3, 2)), (diagnostic.Kind, diagnostic.RawSpan));
        Assert.Equal(YamlScalarKind.Integer, Value(document, "a").ScalarKind);
    }
}
