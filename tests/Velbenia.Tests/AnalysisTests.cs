/*
 * Tests for the public MarkdownParser surface: the syntax tree with raw-text spans, selective
 * analysis parts, footnote numbering, link destination edits, and incremental sessions. Session
 * and analysis results after an edit are compared with a fresh parse of the edited text, using the
 * flattened Facts string or the text and analysis hashes. Edits carry the current text hash, so
 * each call needs the hash of the text it applies to.
 */
using Velbenia;

namespace Velbenia.Tests;

public class AnalysisTests
{
    /// <summary>
    /// Shows a missing span as "&lt;null&gt;" so a failed assertion still prints a readable value
    /// rather than throwing inside the helper.
    /// </summary>
    private static string Raw(string text, RawSpan? span) => span is { } s ? text.Substring(s.Start, s.Length) : "<null>";

    [Fact]
    public void ParseWithSyntax_BuildsTheTreeWithOwnRawText()
    {
        // The sample covers a heading, emphasis, strong emphasis, a titled inline link, two task
        // items and a fenced code block with an info string, so one tree exercises most node
        // kinds.
        const string text = "# Title\n\nSome *em* and **strong** with [link](http://x.example \"T\").\n\n- [x] done\n- [ ] todo\n\n```cs\ncode\n```\n";

        var root = MarkdownParser.ParseWithSyntax(text, "scope", "doc.md").Root!;

        Assert.Equal(MarkdownSyntaxKind.Document, root.Kind);
        Assert.Equal(
            [MarkdownSyntaxKind.Heading, MarkdownSyntaxKind.Paragraph, MarkdownSyntaxKind.BulletList, MarkdownSyntaxKind.FencedCode],
            root.Children.Select(c => c.Kind));
        Assert.Equal(1, root.Children[0].HeadingLevel);
        var paragraph = root.Children[1];
        Assert.Equal(
            [MarkdownSyntaxKind.Text, MarkdownSyntaxKind.Emphasis, MarkdownSyntaxKind.Text, MarkdownSyntaxKind.Strong, MarkdownSyntaxKind.Text, MarkdownSyntaxKind.Link, MarkdownSyntaxKind.Text],
            paragraph.Children.Select(c => c.Kind));
        var link = paragraph.Children[5];
        // Target and Title hold the decoded values, while TargetRawSpan points at the destination
        // characters in the source text.
        Assert.Equal(("http://x.example", "T"), (link.Target, link.Title));
        Assert.Equal("http://x.example", Raw(text, link.TargetRawSpan));
        Assert.Equal("[link](http://x.example \"T\")", link.GetRawText());
        Assert.Equal("*em*", paragraph.Children[1].GetRawText());
        Assert.Equal("**strong**", paragraph.Children[3].GetRawText());
        var items = root.Children[2].Children;
        Assert.Equal([MarkdownSyntaxKind.ListItem, MarkdownSyntaxKind.ListItem], items.Select(i => i.Kind));
        // "[x]" gives true and "[ ]" gives false, so TaskChecked carries the checkbox state on
        // each ListItem node.
        Assert.Equal([true, false], items.Select(i => i.TaskChecked));
        var code = root.Children[3];
        Assert.Equal(("cs", "code\n"), (code.CodeInfo, code.Text));
        Assert.StartsWith("```cs\ncode\n```", code.GetRawText());
        Assert.StartsWith("# Title", root.Children[0].GetRawText());
        // This sample has no escapes or entities, so each Text node's decoded text must equal its
        // raw source slice.
        foreach (var node in root.DescendantsAndSelf().Where(n => n.Kind == MarkdownSyntaxKind.Text))
            Assert.Equal(node.Text, node.GetRawText());
    }

    [Fact]
    public void Analyze_PublishesOnlyRequestedParts()
    {
        // Only Links and Headings are requested, so Fences and Root stay null rather than empty.
        var analysis = MarkdownParser.Analyze("# T\n\n[a](b)\n\n```\nx\n```\n",
            MarkdownAnalysisParts.Links | MarkdownAnalysisParts.Headings, "scope", "doc.md");

        Assert.Single(analysis.Links!);
        Assert.Single(analysis.Headings!);
        Assert.Null(analysis.Fences);
        Assert.Null(analysis.Root);
        Assert.Equal(MarkdownAnalysisAvailability.NotRequested, analysis.GetAvailability(MarkdownAnalysisParts.Fences));
        Assert.Equal(MarkdownAnalysisAvailability.Completed, analysis.GetAvailability(MarkdownAnalysisParts.Links));
        // GetAvailability accepts a single part flag. A combination of flags throws instead of
        // answering for several parts.
        Assert.Throws<ArgumentOutOfRangeException>(() => analysis.GetAvailability(MarkdownAnalysisParts.Links | MarkdownAnalysisParts.Headings));
    }

    [Fact]
    public void Analyze_ReportsUnsupportedSyntaxCandidates()
    {
        // The "{.code}" inside the fence is code content, so only the definition-list colon line
        // and the trailing "{.note}" are expected as candidates.
        const string text = "Term\n: definition\n\nText {.note}\n\n```\n{.code}\n```\n";

        var analysis = MarkdownParser.Analyze(text, MarkdownAnalysisParts.UnsupportedSyntax, "scope", "doc.md");

        var candidates = analysis.UnsupportedSyntax!;
        Assert.Equal([MarkdownUnsupportedSyntaxKind.DefinitionList, MarkdownUnsupportedSyntaxKind.Attribute], candidates.Select(c => c.Kind));
        Assert.StartsWith(":", Raw(text, candidates[0].RawSpan));
        Assert.Equal("{.note}", Raw(text, candidates[1].RawSpan));
    }

    [Fact]
    public void AnalyzeFootnotes_NumbersByFirstReferenceAndFlagsUndefinedOnes()
    {
        // Footnotes are numbered by first reference: "b" is used first and gets 1, and "a" gets 2.
        // Occurrence counts uses of each label, so the second "[^b]" is occurrence 2. Definitions
        // keep source order, so "a" comes first with number 2.
        var footnotes = MarkdownParser.AnalyzeFootnotes("Text[^b] and[^a] and[^b].\n\n[^a]: A.\n[^b]: B.\n", "scope", "doc.md");

        Assert.True(footnotes.IsEnabled);
        Assert.Equal(["b", "a", "b"], footnotes.References.Select(r => r.Label));
        Assert.Equal([1, 2, 1], footnotes.References.Select(r => r.Number));
        Assert.Equal([1, 1, 2], footnotes.References.Select(r => r.Occurrence));
        Assert.Equal([("a", 2), ("b", 1)], footnotes.Definitions.Select(d => (d.Label, d.Number ?? 0)));

        var missing = MarkdownParser.AnalyzeFootnotes("See[^x].\n", "scope", "doc.md");
        Assert.False(Assert.Single(missing.References).IsResolved);
        // An undefined label still yields a reference, marked unresolved, and adds a diagnostic
        // with id LMD031.
        Assert.Contains(missing.Analysis.Diagnostics, d => d.Id == "LMD031");
    }

    [Fact]
    public void LinkEdits_ReplaceDestinationsOfInlineLinksOnly()
    {
        const string text = "See [docs](http://a.example/x) now.\n";
        // The analysis is tied to path "doc.md" and version "v1". An edit request must present a
        // snapshot of that same text.
        var analysis = MarkdownParser.Analyze(text, MarkdownAnalysisParts.Links, "scope", "doc.md", "v1");

        Assert.True(MarkdownLinkEdits.TryCreateDestinationEdit(new SourceSnapshot("doc.md", "v1", text), analysis, 0, "http://b.example/y z", out var edit, out _));
        Assert.Equal("http://a.example/x", edit!.ExpectedText);
        // The replacement escapes the space as "&#32;", so "y z" stays one destination.
        // ExpectedText records the old destination so the edit can be checked against the text
        // before it is applied.
        Assert.Equal("http://b.example/y&#32;z", edit.Replacement);
        Assert.Equal("http://a.example/x", Raw(text, edit.Target.Span));

        // Appending "!" changes the snapshot text, so the edit is refused with SnapshotMismatch
        // and no edit is produced.
        Assert.False(MarkdownLinkEdits.TryCreateDestinationEdit(new SourceSnapshot("doc.md", "v1", text + "!"), analysis, 0, "x", out _, out var mismatch));
        Assert.Equal(MarkdownLinkEditFailure.SnapshotMismatch, mismatch);

        // Only inline destinations are editable. A resolved reference use such as "[a]" gives
        // UnsupportedLinkKind, and "[gone]", which has no definition, gives UnresolvedReference.
        Assert.Equal(MarkdownLinkEditFailure.UnsupportedLinkKind, Failure("[a]\n\n[a]: /x\n"));
        Assert.Equal(MarkdownLinkEditFailure.UnresolvedReference, Failure("[gone]\n"));

        static MarkdownLinkEditFailure Failure(string source)
        {
            var result = MarkdownParser.Analyze(source, MarkdownAnalysisParts.Links, "scope", "doc.md", "v1");
            MarkdownLinkEdits.TryCreateDestinationEdit(new SourceSnapshot("doc.md", "v1", source), result, 0, "y", out _, out var failure);
            return failure;
        }
    }

    /// <summary>
    /// Every fact part except the tree and unsupported syntax, so an analysis session must keep all
    /// of them consistent after a delta edit.
    /// </summary>
    private const MarkdownAnalysisParts AllFacts = MarkdownAnalysisParts.FrontMatter | MarkdownAnalysisParts.Headings
        | MarkdownAnalysisParts.Sections | MarkdownAnalysisParts.Links | MarkdownAnalysisParts.Fences | MarkdownAnalysisParts.TextRegions;
    private const string SessionText = "Alpha one\n\nBeta two\n\nGamma three\n";
    /// <summary>
    /// In SessionText, "two" starts at offset 16, after "Alpha one\n\n" (11 characters) and "Beta "
    /// (5). The edit replaces those 3 characters with "2", inside the middle paragraph only.
    /// </summary>
    private static readonly MarkdownTextEdit TwoToDigit = new(new RawSpan(SessionText.IndexOf("two", StringComparison.Ordinal), 3), "2");
    /// <summary>
    /// Replaces the space at offset 5, between "Alpha" and "one", with a newline. The sessions are
    /// expected to answer this with a full fallback.
    /// </summary>
    private static readonly MarkdownTextEdit LineBreak = new(new RawSpan(5, 1), "\n");

    [Fact]
    public void ParseSession_ReusesUnchangedParagraphs()
    {
        var session = MarkdownParser.CreateSession(SessionText, "scope", "doc.md");
        // ApplyEdits takes the hash of the text the edits were made against and returns a new
        // result, leaving the session it was called on usable.
        var next = session.ApplyEdits(session.Document.TextHash, [TwoToDigit]);

        // Expects a delta update with two reused blocks and one rebased block. The full Facts
        // comparison below proves the outcome matches a fresh parse.
        Assert.Equal((MarkdownSessionMode.Delta, 2, 1), (next.Mode, next.ReusedBlocks, next.RebasedBlocks));
        string expected = SessionText.Replace("two", "2", StringComparison.Ordinal);
        Assert.Equal(Facts(MarkdownParser.Parse(expected, "scope", "doc.md")), Facts(next.Document));
        Assert.Equal(3, next.Root!.Children.Count);

        // The original session is used again with its own hash, which shows the earlier ApplyEdits
        // did not change it.
        var broken = session.ApplyEdits(session.Document.TextHash, [LineBreak]);
        Assert.Equal((MarkdownSessionMode.FullFallback, MarkdownSessionFallback.EditOutsideParagraph), (broken.Mode, broken.Fallback));
        // A hash that does not match the session's current text throws ArgumentException.
        Assert.Throws<ArgumentException>(() => session.ApplyEdits("wrong", [TwoToDigit]));
    }

    [Fact]
    public void AnalysisSession_ReusesUnchangedParagraphs()
    {
        var session = MarkdownParser.CreateAnalysisSession(SessionText, AllFacts, "scope", "doc.md");
        var next = session.ApplyEdits(session.Analysis.TextHash, [TwoToDigit]);

        Assert.Equal((MarkdownSessionMode.Delta, 2, 1), (next.Mode, next.ReusedBlocks, next.RebasedBlocks));
        var fresh = MarkdownParser.Analyze(SessionText.Replace("two", "2", StringComparison.Ordinal), AllFacts, "scope", "doc.md");
        // Equal text and analysis hashes tie the delta result to a from-scratch analysis. The
        // section body spans are also compared directly, since they shift with the edit.
        Assert.Equal(fresh.TextHash, next.Analysis.TextHash);
        Assert.Equal(fresh.AnalysisHash, next.Analysis.AnalysisHash);
        Assert.Equal(fresh.Sections!.Select(s => s.DirectBodySpan), next.Analysis.Sections!.Select(s => s.DirectBodySpan));

        var broken = session.ApplyEdits(session.Analysis.TextHash, [LineBreak]);
        Assert.Equal((MarkdownSessionMode.FullFallback, MarkdownSessionFallback.EditOutsideParagraph), (broken.Mode, broken.Fallback));
        Assert.Throws<ArgumentException>(() => session.ApplyEdits("wrong", [TwoToDigit]));
    }

    /// <summary>
    /// Flattens a document's status, hash, body span, headings, sections, links, text regions and
    /// diagnostic ids into one string. Two documents compare equal exactly when these facts and
    /// spans agree.
    /// </summary>
    private static string Facts(MarkdownDocument d) => string.Join("|",
        d.Status, d.TextHash, d.BodySpan,
        string.Join(",", d.Headings.Select(h => $"{h.LocalKey}:{h.Anchor}:{h.RawSpan}")),
        string.Join(",", d.Sections.Select(s => $"{s.LocalKey}:{s.DirectBodySpan}:{s.SubtreeSpan}")),
        string.Join(",", d.Links.Select(l => $"{l.Kind}:{l.RawSpan}:{l.TargetRawSpan}")),
        string.Join(",", d.TextRegions.Select(r => $"{r.Kind}:{r.RawSpan}")),
        string.Join(",", d.Diagnostics.Select(x => x.Id)));
}
