/*
 * Public wrappers for source snapshots, ranges, map segments, maps and edits, each holding an
 * internal core object that does the work. A SourceMap is built from an output snapshot and its
 * segments. It can be composed with upstream maps into a new map, and it maps an output span back
 * to origin ranges, reporting a precision and whether the result can be edited. SourceEdit pairs a
 * target range with the text expected there and its replacement, and checks against a later
 * snapshot whether it still applies.
 */
using Velbenia.Compilation;

namespace Velbenia;

public sealed class SourceSnapshot
{
    public SourceSnapshot(string sourceId, string version, string text)
    {
        Core = new MdSourceSnapshot(sourceId, version, text);
    }

    internal SourceSnapshot(MdSourceSnapshot core) => Core = core;
    internal MdSourceSnapshot Core { get; }
    public string SourceId => Core.SourceId;
    public string Version => Core.Version;
    public string Text => Core.Text;
    public string TextHash => Core.TextHash;
}

public sealed class SourceRange
{
    public SourceRange(SourceSnapshot source, RawSpan span)
    {
        Core = new MdSourceRange((source ?? throw new ArgumentNullException(nameof(source))).Core,
            new MdRawRange(span.Start, span.Length));
    }

    internal SourceRange(MdSourceRange core) => Core = core;
    internal MdSourceRange Core { get; }
    /// <summary>
    /// Each read wraps the core snapshot in a new SourceSnapshot, so two reads return different
    /// wrapper objects over the same core.
    /// </summary>
    public SourceSnapshot Source => new(Core.Source);
    public RawSpan Span => RawSpan.From(Core.Span);
}

public sealed class SourceMapSegment
{
    public SourceMapSegment(RawSpan outputSpan, SourceRange? origin,
        MarkdownSegmentKind kind)
    {
        Core = new MdSourceMapSegment(new MdRawRange(outputSpan.Start, outputSpan.Length),
            origin?.Core, (MdSegmentKind)kind);
    }

    internal MdSourceMapSegment Core { get; }
    public RawSpan OutputSpan => RawSpan.From(Core.OutputSpan);
    /// <summary>
    /// A null core origin stays null here rather than becoming an empty range.
    /// </summary>
    public SourceRange? Origin => Core.Origin is null ? null : new SourceRange(Core.Origin);
    public MarkdownSegmentKind Kind => (MarkdownSegmentKind)Core.Kind;
}

public sealed class SourceMapResult
{
    internal SourceMapResult(MdSourceMapResult result)
    {
        Origins = MarkdownCollections.Convert(result.Origins, range => new SourceRange(range));
        Precision = (MarkdownMappingPrecision)result.Precision;
        CanEdit = result.CanEdit;
    }

    public IReadOnlyList<SourceRange> Origins { get; }
    public MarkdownMappingPrecision Precision { get; }
    public bool CanEdit { get; }
}

public sealed class SourceMap
{
    public SourceMap(SourceSnapshot output, IReadOnlyList<SourceMapSegment> segments)
    {
        if (segments is null) throw new ArgumentNullException(nameof(segments));
        var core = new MdSourceMapSegment[segments.Count];
        for (var i = 0; i < core.Length; i++)
            core[i] = (segments[i]
                ?? throw new ArgumentException("A segment is null.", nameof(segments))).Core;

        // The output snapshot is checked only after the segment loop, so a call where both the
        // output and a segment are null reports the segment error.
        Core = new MdSourceMap((output
            ?? throw new ArgumentNullException(nameof(output))).Core, core);
    }

    private SourceMap(MdSourceMap core) => Core = core;
    internal MdSourceMap Core { get; }
    public SourceSnapshot Output => new(Core.Output);

    /// <summary>
    /// Unwraps each upstream map in list order, throws on any null entry before composing, and
    /// wraps the core's composed map as a new SourceMap.
    /// </summary>
    public SourceMap Compose(IReadOnlyList<SourceMap> previous)
    {
        if (previous is null) throw new ArgumentNullException(nameof(previous));
        var core = new MdSourceMap[previous.Count];
        for (var i = 0; i < core.Length; i++)
            core[i] = (previous[i]
                ?? throw new ArgumentException("An upstream map is null.", nameof(previous))).Core;

        return new SourceMap(Core.Compose(core));
    }

    public SourceMapResult Map(RawSpan outputSpan,
        CancellationToken cancellationToken = default) =>
        new(Core.Map(new MdRawRange(outputSpan.Start, outputSpan.Length), cancellationToken));
}

public sealed class SourceEdit
{
    public SourceEdit(SourceRange target, string expectedText, string replacement)
    {
        Core = new MdSourceEdit((target
            ?? throw new ArgumentNullException(nameof(target))).Core, expectedText, replacement);
    }

    internal SourceEdit(MdSourceEdit core) => Core = core;
    /// <summary>
    /// Core is private here, unlike in the other wrappers, so other classes in the assembly cannot
    /// reach an edit's core object.
    /// </summary>
    private MdSourceEdit Core { get; }
    public SourceRange Target => new(Core.Target);
    public string ExpectedText => Core.ExpectedText;
    public string Replacement => Core.Replacement;

    public bool IsApplicable(SourceSnapshot current) =>
        Core.IsApplicable((current ?? throw new ArgumentNullException(nameof(current))).Core);
}
