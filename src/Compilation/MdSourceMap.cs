namespace Velbenia.Compilation;

/// <summary>
/// One version of one source text. TextHash is the same hash a parse records for the same text.
/// </summary>
internal sealed class MdSourceSnapshot
{
    internal MdSourceSnapshot(string sourceId, string version, string text)
    {
        SourceId = sourceId;
        Version = version;
        Text = text;
        TextHash = MdHash.Compute(text);
    }

    internal string SourceId { get; }
    internal string Version { get; }
    internal string Text { get; }
    internal string TextHash { get; }

    /// <summary>
    /// Whether an edit may start or end at offset: within the text and not inside a surrogate pair.
    /// </summary>
    internal bool IsBoundary(int offset) =>
        offset == 0 || offset == Text.Length ||
        offset > 0 && offset < Text.Length && !(char.IsHighSurrogate(Text[offset - 1]) && char.IsLowSurrogate(Text[offset]));

    /// <summary>Two snapshots are the same source when id, version and text agree.</summary>
    internal bool IsSameAs(MdSourceSnapshot other) =>
        ReferenceEquals(this, other) || SourceId == other.SourceId && Version == other.Version && TextHash == other.TextHash;
}

/// <summary>A range of one snapshot's text.</summary>
internal sealed class MdSourceRange
{
    internal MdSourceRange(MdSourceSnapshot source, MdRawRange span)
    {
        Source = source;
        Span = span;
    }

    internal MdSourceSnapshot Source { get; }
    internal MdRawRange Span { get; }
}

/// <summary>
/// A span of a map's output and where it came from; only Unknown segments lack an origin.
/// </summary>
internal sealed class MdSourceMapSegment
{
    internal MdSourceMapSegment(MdRawRange outputSpan, MdSourceRange? origin, MdSegmentKind kind)
    {
        OutputSpan = outputSpan;
        Origin = origin;
        Kind = kind;
    }

    internal MdRawRange OutputSpan { get; }
    internal MdSourceRange? Origin { get; }
    internal MdSegmentKind Kind { get; }
}

/// <summary>
/// Origins in output order. CanEdit holds only when the span maps exactly onto one contiguous range of
/// one source, with both ends on edit boundaries.
/// </summary>
internal sealed class MdSourceMapResult
{
    internal MdSourceMapResult(IReadOnlyList<MdSourceRange> origins, MdMappingPrecision precision)
    {
        Origins = MdFreeze.Copy(origins);
        Precision = precision;
        CanEdit = precision == MdMappingPrecision.Exact && Origins.Count == 1 &&
            Origins[0].Source.IsBoundary(Origins[0].Span.Start) && Origins[0].Source.IsBoundary(Origins[0].Span.End);
    }

    internal IReadOnlyList<MdSourceRange> Origins { get; }
    internal MdMappingPrecision Precision { get; }
    internal bool CanEdit { get; }
}

/// <summary>
/// Maps spans of an output text back to the sources it was made from. Segments come in output order;
/// the parts of the output they leave out are kept as Unknown segments.
/// </summary>
internal sealed class MdSourceMap
{
    private readonly MdSourceMapSegment[] segments;

    internal MdSourceMap(MdSourceSnapshot output, MdSourceMapSegment[] segments)
    {
        Output = output;
        var filled = new List<MdSourceMapSegment>(segments.Length);
        var position = 0;
        foreach (var segment in segments)
        {
            if (segment.OutputSpan.Start > position) filled.Add(Gap(position, segment.OutputSpan.Start));
            filled.Add(segment);
            position = segment.OutputSpan.End;
        }
        if (position < output.Text.Length) filled.Add(Gap(position, output.Text.Length));
        this.segments = [.. filled];
    }

    internal MdSourceSnapshot Output { get; }

    /// <summary>
    /// Each origin that lies in the output of one of the previous maps (the first that matches) is
    /// replaced by that map's own origins, one level deep. Other segments are kept as they are.
    /// </summary>
    internal MdSourceMap Compose(MdSourceMap[] previous)
    {
        var composed = new List<MdSourceMapSegment>(segments.Length);
        foreach (var segment in segments)
        {
            var upstream = segment.Kind == MdSegmentKind.Unknown || segment.Origin is null
                ? null
                : Array.Find(previous, map => map.Output.IsSameAs(segment.Origin.Source));
            if (upstream is null) composed.Add(segment);
            else if (segment.Kind == MdSegmentKind.Linear && segment.OutputSpan.Length > 0)
                upstream.ComposeLinear(segment, composed);
            else
            {
                // An atomic (or empty) segment keeps its output span whole, so it needs one upstream
                // origin; several or none leave it Unknown.
                var mapped = upstream.Map(segment.Origin!.Span, CancellationToken.None);
                var keep = mapped.Origins.Count == 1 && mapped.Precision >= MdMappingPrecision.Atomic;
                composed.Add(new MdSourceMapSegment(segment.OutputSpan, keep ? mapped.Origins[0] : null,
                    keep ? segment.Kind : MdSegmentKind.Unknown));
            }
        }
        return new MdSourceMap(Output, [.. composed]);
    }

    /// <summary>
    /// Maps a span of the output. Runs of segments from one source go through MdSourceMapping one run
    /// at a time, so raw fragments of different sources never merge.
    /// </summary>
    internal MdSourceMapResult Map(MdRawRange outputSpan, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An empty span is a caret: every segment touching it counts, as in MdSourceMapping.
        var caret = outputSpan.Length == 0;
        var hasUnknown = false;
        var runs = new List<(int From, int To, MdSourceSnapshot Source)>();
        for (var i = 0; i < segments.Length; i++)
        {
            var span = segments[i].OutputSpan;
            var touches = caret
                ? outputSpan.Start >= span.Start && outputSpan.Start <= span.End
                : Math.Max(span.Start, outputSpan.Start) < Math.Min(span.End, outputSpan.End);
            if (!touches) continue;
            if (segments[i].Origin is not { } origin || segments[i].Kind == MdSegmentKind.Unknown) hasUnknown = true;
            else if (runs.Count != 0 && runs[^1].Source.IsSameAs(origin.Source)) runs[^1] = runs[^1] with { To = i };
            else runs.Add((i, i, origin.Source));
        }
        // A caret next to unmapped output or between two sources has no single position.
        if (caret && (hasUnknown || runs.Count != 1)) return new MdSourceMapResult([], MdMappingPrecision.Unknown);
        var origins = new List<MdSourceRange>();
        var precision = MdMappingPrecision.Exact;
        foreach (var (from, to, source) in runs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var mapped = MdSourceMapping.MapSegments(Output.Text, new Run(segments, from, to - from + 1), outputSpan);
            if (mapped.RawFragments.Count == 0) continue;
            foreach (var fragment in mapped.RawFragments) origins.Add(new MdSourceRange(source, fragment));
            if (mapped.Precision < precision) precision = mapped.Precision;
        }
        // Precision ranks from worst to best, so the combined result is the worst run, lowered to
        // Conservative when part of the span is unmapped.
        if (origins.Count == 0) precision = MdMappingPrecision.Unknown;
        else if (hasUnknown) precision = MdMappingPrecision.Conservative;
        return new MdSourceMapResult(origins, precision);
    }

    /// <summary>
    /// Splits a nonempty Linear downstream segment whose origin lies in this map's output along this
    /// map's segments.
    /// </summary>
    private void ComposeLinear(MdSourceMapSegment downstream, List<MdSourceMapSegment> composed)
    {
        var origin = downstream.Origin!.Span;
        foreach (var segment in segments)
        {
            var start = Math.Max(segment.OutputSpan.Start, origin.Start);
            var end = Math.Min(segment.OutputSpan.End, origin.End);
            if (start >= end) continue;
            var output = new MdRawRange(downstream.OutputSpan.Start + start - origin.Start, end - start);
            composed.Add(segment.Kind switch
            {
                MdSegmentKind.Linear => new MdSourceMapSegment(output, new MdSourceRange(segment.Origin!.Source,
                    new MdRawRange(segment.Origin.Span.Start + start - segment.OutputSpan.Start, end - start)), MdSegmentKind.Linear),
                MdSegmentKind.Atomic => new MdSourceMapSegment(output, segment.Origin, MdSegmentKind.Atomic),
                _ => new MdSourceMapSegment(output, null, MdSegmentKind.Unknown),
            });
        }
    }

    /// <summary>
    /// A run of segments of one source, with Unknown segments between them, as MdSourceMapping reads
    /// them.
    /// </summary>
    private readonly struct Run(MdSourceMapSegment[] segments, int from, int count) : IMdMappingSegments
    {
        public int Count => count;

        public MdMappingSegment Get(int index)
        {
            var segment = segments[from + index];
            return segment.Kind == MdSegmentKind.Unknown || segment.Origin is null
                ? new(segment.OutputSpan, null, MdSegmentKind.Unknown)
                : new(segment.OutputSpan, segment.Origin.Span, segment.Kind);
        }
    }

    private static MdSourceMapSegment Gap(int start, int end) =>
        new(new MdRawRange(start, end - start), null, MdSegmentKind.Unknown);
}

/// <summary>
/// Replaces the text under Target, provided the text there is still ExpectedText.
/// </summary>
internal sealed class MdSourceEdit
{
    internal MdSourceEdit(MdSourceRange target, string expectedText, string replacement)
    {
        Target = target;
        ExpectedText = expectedText;
        Replacement = replacement;
    }

    internal MdSourceRange Target { get; }
    internal string ExpectedText { get; }
    internal string Replacement { get; }

    /// <summary>
    /// True when current is the same source and still holds ExpectedText at the target range, whose
    /// ends fall on edit boundaries.
    /// </summary>
    internal bool IsApplicable(MdSourceSnapshot current)
    {
        var span = Target.Span;
        return current.SourceId == Target.Source.SourceId && span.Length == ExpectedText.Length &&
            span.End <= current.Text.Length && current.IsBoundary(span.Start) && current.IsBoundary(span.End) &&
            current.Text.AsSpan(span.Start, span.Length).SequenceEqual(ExpectedText);
    }
}
