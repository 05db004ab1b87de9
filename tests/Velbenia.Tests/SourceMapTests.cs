/*
 * Tests for source maps: composing an output map with an upstream map traces output text back to
 * the first source, mapping stops being exact or editable once it touches text of unknown origin,
 * and an edit applies only while its target text is unchanged.
 */
using Velbenia;

namespace Velbenia.Tests;

public class SourceMapTests
{
    // "Hello world": "Hello" is copied from A at 6, which itself was copied from B at 0; " world" is
    // of unknown origin.
    private static readonly SourceSnapshot B = new("b.md", "1", "Hello");
    private static readonly SourceSnapshot A = new("a.md", "1", "Intro Hello");

    /// <summary>
    /// Output offsets 0..5 map to A at 6, and the upstream map takes A's 6..11 to B's 0..5, so
    /// composing resolves the output through A to B in one step.
    /// </summary>
    private static SourceMap Composed()
    {
        var output = new SourceSnapshot("out.md", "1", "Hello world");
        var map = new SourceMap(output, [
            new SourceMapSegment(new RawSpan(0, 5), new SourceRange(A, new RawSpan(6, 5)), MarkdownSegmentKind.Linear),
            new SourceMapSegment(new RawSpan(5, 6), null, MarkdownSegmentKind.Unknown),
        ]);
        var upstream = new SourceMap(A, [
            new SourceMapSegment(new RawSpan(6, 5), new SourceRange(B, new RawSpan(0, 5)), MarkdownSegmentKind.Linear),
        ]);
        return map.Compose([upstream]);
    }

    [Fact]
    public void ComposedMapLeadsMappedTextToTheFirstSource()
    {
        // Offset 1 inside the first segment becomes A at 7, then B at 1, so the three characters
        // "ell" come back as B's span 1..4.
        var result = Composed().Map(new RawSpan(1, 3));

        var origin = Assert.Single(result.Origins);
        Assert.Equal("b.md", origin.Source.SourceId);
        Assert.Equal(new RawSpan(1, 3), origin.Span);
        Assert.Equal(MarkdownMappingPrecision.Exact, result.Precision);
        Assert.True(result.CanEdit);
    }

    [Fact]
    public void SpanOverUnknownTextIsConservativeAndNotEditable()
    {
        // The span also covers the unknown " world" segment, so only B's 0..5 is reported, marked
        // Conservative and not editable.
        var result = Composed().Map(new RawSpan(0, 11));

        var origin = Assert.Single(result.Origins);
        Assert.Equal("b.md", origin.Source.SourceId);
        Assert.Equal(new RawSpan(0, 5), origin.Span);
        Assert.Equal(MarkdownMappingPrecision.Conservative, result.Precision);
        Assert.False(result.CanEdit);
    }

    [Fact]
    public void EditAppliesOnlyWhileTheTargetTextIsUnchanged()
    {
        var before = new SourceSnapshot("doc.md", "1", "see [x](old.md) here");
        // Offsets 8..14 hold "old.md" in the first snapshot; the later snapshot has "odd.md"
        // there, so the edit no longer applies.
        var edit = new SourceEdit(new SourceRange(before, new RawSpan(8, 6)), "old.md", "new.md");

        Assert.True(edit.IsApplicable(before));
        Assert.False(edit.IsApplicable(new SourceSnapshot("doc.md", "2", "see [x](odd.md) here")));
    }
}
