/*
 * Checks the public parse result end to end: front matter with its YAML tree, headings with unique
 * anchors, sections with parents and spans, links with resolution kinds, fences, line positions,
 * text regions and coverage. It also shows how bad input, resource limits and profiles change the
 * status and diagnostics rather than throwing.
 */
using Velbenia;

namespace Velbenia.Tests;

public class MarkdownParserTests
{
    /// <summary>
    /// The sample repeats "## Setup" to force a suffixed anchor, and it ends with "[gone]", which
    /// has no definition.
    /// </summary>
    private const string Sample = "---\ntitle: Doc\n---\n# Intro\n\nSee [site](http://a.example/x \"S\").\n\n## Setup\n\n```sh\nmake\n```\n\n## Setup\n\n[gone]\n";

    /// <summary>
    /// A null span renders as "&lt;null&gt;", so assertions compare strings instead of
    /// dereferencing null.
    /// </summary>
    private static string Raw(string text, RawSpan? span) => span is { } s ? text.Substring(s.Start, s.Length) : "<null>";

    [Fact]
    public void Parse_PublishesFrontMatterHeadingsSectionsLinksFencesAndLinePositions()
    {
        var document = MarkdownParser.Parse(Sample, "scope", "doc.md");

        Assert.Equal(MarkdownParseStatus.Success, document.Status);
        var root = document.FrontMatter!.Root!;
        Assert.Equal(MarkdownYamlKind.Mapping, root.Kind);
        Assert.Equal("title", root.Children[0].Scalar!.Text);
        Assert.Equal("Doc", root.Children[1].Scalar!.Text);
        Assert.Equal("Doc", Raw(Sample, root.Children[1].RawSpan));

        Assert.Equal(["Intro", "Setup", "Setup"], document.Headings.Select(h => h.Text.Text));
        // The second "Setup" gets "-1" so that its anchor differs from the first.
        Assert.Equal(["intro", "setup", "setup-1"], document.Headings.Select(h => h.Anchor));
        Assert.Equal([1, 2, 2], document.Headings.Select(h => h.RawLevel));
        string[] keys = [.. document.Headings.Select(h => h.LocalKey)];
        // There are four sections: one for the text before the first heading plus one per heading.
        // Both level-2 sections have Intro as their parent.
        Assert.Equal(4, document.Sections.Count);
        Assert.Equal([null, null, keys[0], keys[0]], document.Sections.Select(s => s.ParentLocalKey));

        // The two links are the inline one and the unresolved shortcut "[gone]".
        Assert.Equal(2, document.Links.Count);
        var site = document.Links[0];
        Assert.Equal(MarkdownLinkKind.Inline, site.Kind);
        Assert.Equal("http://a.example/x", Raw(Sample, site.TargetRawSpan));
        Assert.Equal("http://a.example/x", site.Destination);
        Assert.Equal("S", site.Title);
        Assert.Equal("[site](http://a.example/x \"S\")", Raw(Sample, site.RawSpan));
        Assert.Equal(MarkdownLinkResolution.UnresolvedReference, document.Links[1].Resolution);

        var fence = Assert.Single(document.Fences);
        Assert.Equal("sh", fence.Info);
        Assert.Equal("make\n", fence.Content.Text);
        Assert.True(fence.Closed);

        Assert.Equal(new MarkdownLinePosition(4, 1), document.GetLinePosition(Sample.IndexOf("# Intro", StringComparison.Ordinal)));
    }

    [Fact]
    public void Parse_UnterminatedFrontMatter_IsPartialWithLmd004()
    {
        var document = MarkdownParser.Parse("---\ntitle: x\n", "scope", "doc.md");

        Assert.Equal(MarkdownParseStatus.Partial, document.Status);
        Assert.Equal(MarkdownFrontMatterState.Unterminated, document.FrontMatter!.State);
        Assert.NotNull(document.FrontMatter.FailureSpan);
        Assert.Contains(document.Diagnostics, d => d.Id == "LMD004");
    }

    [Fact]
    public void Parse_BadInput_FailsWithOneDiagnosticInsteadOfThrowing()
    {
        // A lone high surrogate is invalid UTF-16, so the parse fails with one diagnostic rather
        // than an exception.
        var surrogate = MarkdownParser.Parse("a\uD800b", "scope", "doc.md");
        Assert.Equal(MarkdownParseStatus.Failed, surrogate.Status);
        Assert.Equal("invalidUnicode", Assert.Single(surrogate.Diagnostics).Reason);

        // The 100 characters exceed the limit of 10, so the parse fails with one diagnostic whose
        // origin and reason are both "input".
        var tooLong = MarkdownParser.Parse(new string('x', 100), "scope", "doc.md", options: new MarkdownParseOptions(maxInputUtf16: 10));
        Assert.Equal(MarkdownParseStatus.Failed, tooLong.Status);
        var diagnostic = Assert.Single(tooLong.Diagnostics);
        Assert.Equal(("input", "input"), (diagnostic.Origin, diagnostic.Reason));
    }

    [Fact]
    public void Parse_ScanLimit_GivesPartialWithResourceDiagnostic()
    {
        // Twenty repetitions of emphasis and link text need more than 50 scan units. Parsing stops
        // early, giving a partial result with one "scan" resource diagnostic and only partial
        // raw-position coverage.
        string text = string.Concat(Enumerable.Repeat("Some *text* with [a](b).\n\n", 20));

        var document = MarkdownParser.Parse(text, "scope", "doc.md", options: new MarkdownParseOptions(maxScanUnits: 50));

        Assert.Equal(MarkdownParseStatus.Partial, document.Status);
        var diagnostic = Assert.Single(document.Diagnostics, d => d.Origin == "resource");
        Assert.Equal("scan", diagnostic.Reason);
        Assert.Equal(MarkdownCoverageState.Partial, document.Coverage.RawPositions);
    }

    [Fact]
    public void Sections_FollowHeadingLevelsForParentsAndSpans()
    {
        // Parents follow levels: B and D belong to A, C to B, and E starts a new top section. A
        // subtree runs to the next heading that is not deeper, so A ends before "# E" and B before
        // "## D". A direct body stops at the next heading of any level.
        const string text = "intro\n# A\na\n## B\nb\n### C\n## D\n# E\ne\n";
        var document = MarkdownParser.Parse(text, "scope", "doc.md");
        var key = document.Headings.ToDictionary(h => h.Text.Text, h => h.LocalKey);
        var section = document.Sections.Skip(1).ToDictionary(s => s.HeadingLocalKey!);

        // Text before the first heading forms a section of its own, listed first.
        Assert.Equal("intro\n", Raw(text, document.Sections[0].DirectBodySpan));
        Assert.Null(section[key["A"]].ParentLocalKey);
        Assert.Equal(key["A"], section[key["B"]].ParentLocalKey);
        Assert.Equal(key["B"], section[key["C"]].ParentLocalKey);
        Assert.Equal(key["A"], section[key["D"]].ParentLocalKey);
        Assert.Null(section[key["E"]].ParentLocalKey);
        Assert.Equal("# A\na\n## B\nb\n### C\n## D\n", Raw(text, section[key["A"]].SubtreeSpan));
        Assert.Equal("## B\nb\n### C\n", Raw(text, section[key["B"]].SubtreeSpan));
        Assert.Equal("b\n", Raw(text, section[key["B"]].DirectBodySpan));
        Assert.Equal("# E\ne\n", Raw(text, section[key["E"]].SubtreeSpan));
    }

    [Fact]
    public void Anchors_AreSlugsOfTheHeadingText_MadeUnique()
    {
        const string text = "# Hello, World!\n\n# Hello, World!\n\n# Über *Café* 2_x-y\n\n# ???\n";

        var document = MarkdownParser.Parse(text, "scope", "doc.md");

        // Slugs are lowercased, drop punctuation and emphasis markers, and turn spaces into
        // hyphens. They keep letters such as ü and é, digits, underscores and hyphens. A heading
        // with no slug characters gets "section".
        Assert.Equal(["hello-world", "hello-world-1", "über-café-2_x-y", "section"], document.Headings.Select(h => h.Anchor));
    }

    [Fact]
    public void References_ResolveFullCollapsedShortcutAndPublishDefinitions()
    {
        const string text = "[a][x] [x][] [x]\n\n[x]: /u \"T\"\n";

        var links = MarkdownParser.Parse(text, "scope", "doc.md").Links;

        // Each use reports how it was resolved. The definition is listed after the uses as a
        // direct link carrying its destination and title.
        Assert.Equal(
            [MarkdownLinkResolution.FullReference, MarkdownLinkResolution.CollapsedReference, MarkdownLinkResolution.ShortcutReference, MarkdownLinkResolution.Direct],
            links.Select(l => l.Resolution));
        Assert.Equal(["[a][x]", "[x][]", "[x]"], links.Take(3).Select(l => Raw(text, l.RawSpan)));
        var definition = links[3];
        Assert.Equal(MarkdownLinkKind.ReferenceDefinition, definition.Kind);
        Assert.Equal("/u", Raw(text, definition.TargetRawSpan));
        Assert.Equal(("/u", "T"), (definition.Destination, definition.Title));
    }

    [Fact]
    public void Profiles_DecideFrontMatterAndRecovery()
    {
        const string text = "---\ntitle: x\n---\n# H\n";
        // The CommonMark profile has no front matter, so the delimiters count as body text and the
        // capability is reported as disabled.
        var commonMark = MarkdownParser.Parse(text, "scope", "doc.md", options: new MarkdownParseOptions(profileId: "commonmark/0.31.2"));
        Assert.Null(commonMark.FrontMatter);
        Assert.Equal(new RawSpan(0, text.Length), commonMark.BodySpan);
        Assert.Equal(MarkdownFeatureState.Disabled, commonMark.Capabilities.Single(c => c.Feature == "frontMatter").State);
        Assert.Equal(7, commonMark.Capabilities.Count);

        const string missing = "title: x\n---\n# H\n";
        // With missing-opening recovery, the text up to the first "---" is taken as front matter
        // and flagged, and the body starts after that delimiter.
        var recovered = MarkdownParser.Parse(missing, "scope", "doc.md", options: new MarkdownParseOptions(MarkdownFrontMatterRecovery.MissingOpening));
        Assert.Equal(MarkdownFrontMatterState.Recovered, recovered.FrontMatter!.State);
        Assert.Equal("# H\n", Raw(missing, recovered.BodySpan));
        Assert.Equal("H", Assert.Single(recovered.Headings).Text.Text);
        Assert.Contains(recovered.Diagnostics, d => d.Reason == "missingOpening");
    }

    [Fact]
    public void TextRegions_CoverVerbatimTextMappedToRaw()
    {
        const string text = "---\na: 1\n---\nUse `x y` and <b>.\n\n    indented\n\n<div>\nhi\n</div>\n";

        var document = MarkdownParser.Parse(text, "scope", "doc.md");

        // Regions come in source order. Each region's text, minus trailing newlines, must rebuild
        // exactly from the raw fragments it maps to.
        Assert.Equal(["frontMatter", "codeSpan", "htmlInline", "indentedCode", "htmlBlock"], document.TextRegions.Select(r => r.Kind));
        foreach (var region in document.TextRegions)
        {
            var mapped = region.Content.Map(new RawSpan(0, region.Content.Text.TrimEnd('\n').Length));
            Assert.Equal(region.Content.Text.TrimEnd('\n'), string.Concat(mapped.RawFragments.Select(f => Raw(text, f))));
        }
        Assert.Equal(MarkdownCoverageState.Complete, document.Coverage.DecodedMapping);
    }
}
