/*
 * Maps ranges of decoded text back to raw source ranges, and builds the projections (decoded text
 * plus source segments) that this mapping reads. Local builds a projection from a line map, Shift
 * moves every raw span by an offset, Join concatenates projections and renumbers their decoded
 * offsets, and Unknown marks a whole text as unmappable. Map wraps a projection's segments in a
 * struct adapter and passes them to the generic MapSegments. MapSegments returns the raw ranges
 * together with a precision. Linear segments map character by character, Atomic segments map only
 * as a whole, and Unknown segments have no raw span.
 */
using System.Text;

namespace Velbenia.Compilation;

internal static class MdSourceMapping
{
    /// <summary>
    /// Wrapping the segments in a struct satisfies MapSegments' struct constraint, so the generic
    /// code calls Count and Get on the struct itself rather than on a boxed interface.
    /// </summary>
    internal static MdMappingResult Map(MdTextProjection text, MdRawRange query) =>
        MapSegments(text.Text, new CoreSegments(text.SourceSegments), query);

    internal static MdMappingResult MapSegments<TSegments>(string? text, TSegments segments, MdRawRange query)
        where TSegments : struct, IMdMappingSegments
    {
        // A projection with no text cannot be mapped, so it yields no spans and Unknown precision.
        if (text is null) return new MdMappingResult(MdFreeze.Empty<MdRawRange>(), MdMappingPrecision.Unknown);
        if (query.End > text.Length) throw new ArgumentOutOfRangeException(nameof(query));
        // A zero-length query is a caret position. Every segment whose decoded span contains that
        // position, ends included, proposes a raw offset, so a position on the boundary between
        // two segments is checked against both.
        if (query.Length == 0)
        {
            var boundaries = new HashSet<int>();
            var ambiguous = false;
            for (var i = 0; i < segments.Count; i++)
            {
                var segment = segments.Get(i);
                // Segments that do not contain the position are skipped.
                if (query.Start < segment.DecodedSpan.Start || query.Start > segment.DecodedSpan.End) continue;
                if (segment.Kind == MdSegmentKind.Unknown) ambiguous = true;
                else
                {
                    var raw = segment.RawSpan!.Value;
                    // Example: a linear segment decoded [4,10) with raw start 20 and a query at 6
                    // gives raw offset 20 + 6 - 4 = 22.
                    if (segment.Kind == MdSegmentKind.Linear) boundaries.Add(raw.Start + query.Start - segment.DecodedSpan.Start);
                    else if (query.Start == segment.DecodedSpan.Start) boundaries.Add(raw.Start);
                    else if (query.Start == segment.DecodedSpan.End) boundaries.Add(raw.End);
                    else ambiguous = true;
                }
            }
            // The result is Exact only when exactly one distinct raw offset was found and nothing
            // was ambiguous. An uncovered position, or adjacent segments that disagree on the
            // offset, yield Unknown.
            return ambiguous || boundaries.Count != 1
                ? new(MdFreeze.Empty<MdRawRange>(), MdMappingPrecision.Unknown)
                : MdMappingResult.CreateOwned([new MdRawRange(boundaries.Single(), 0)], MdMappingPrecision.Exact);
        }
        // A non-empty query is clipped against each segment, and each overlap produces one raw
        // span.
        var spans = new List<MdRawRange>();
        var hasUnknown = false;
        var hasAtomic = false;
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments.Get(i);
            var start = Math.Max(segment.DecodedSpan.Start, query.Start);
            var end = Math.Min(segment.DecodedSpan.End, query.End);
            // Segments that only touch the query at an end, or that lie outside it, contribute
            // nothing.
            if (start >= end) continue;
            // An overlap with an Unknown segment adds no span but lowers the precision to
            // Conservative.
            if (segment.Kind == MdSegmentKind.Unknown) { hasUnknown = true; continue; }
            var raw = segment.RawSpan!.Value;
            // Example: a linear segment decoded [10,20) with raw start 50 and a query [12,15)
            // gives raw [52,55) of length 3. An atomic segment instead reports its whole raw span,
            // even when the query covers only part of it.
            if (segment.Kind == MdSegmentKind.Linear)
                raw = new MdRawRange(raw.Start + start - segment.DecodedSpan.Start, end - start);
            else
                hasAtomic = true;
            // A span is merged only with the span just before it, and only when they are exactly
            // contiguous. For example, [52,55) followed by a span starting at 55 with length 4
            // becomes [52,59).
            if (spans.Count != 0 && spans[^1].End == raw.Start)
            {
                var previous = spans[^1];
                spans[^1] = new MdRawRange(previous.Start, raw.End - previous.Start);
            }
            else
                spans.Add(raw);
        }
        // Precision is chosen in order: no spans gives Unknown, any unknown overlap gives
        // Conservative, any atomic overlap gives Atomic, and otherwise the result is Exact.
        var precision = spans.Count == 0 ? MdMappingPrecision.Unknown : hasUnknown ? MdMappingPrecision.Conservative : hasAtomic ? MdMappingPrecision.Atomic : MdMappingPrecision.Exact;
        return new MdMappingResult(spans, precision);
    }

    /// <summary>
    /// A null or empty text gets no segments. Any other text gets one Unknown segment covering it
    /// entirely.
    /// </summary>
    internal static MdTextProjection Unknown(string? text) => MdTextProjection.CreateOwned(text, text is null || text.Length == 0
        ? []
        : [new MdSourceSegment(new MdRawRange(0, text.Length), null, MdSegmentKind.Unknown)]);

    /// <summary>
    /// Here from and length are offsets into the map's local text. Global and GlobalEnd convert
    /// them to raw positions, and UnitLength gives the raw width of one local unit.
    /// </summary>
    internal static MdTextProjection Local(
        string decoded,
        string original,
        LithoLineMap map,
        int from,
        int length,
        bool atomic = false)
    {
        if (decoded.Length == 0) return new MdTextProjection(decoded, MdFreeze.Empty<MdSourceSegment>());
        // The atomic form maps the whole decoded text as one segment. It is used only when the raw
        // distance from Global(from) to GlobalEnd(from + length) equals map.RawLength(from,
        // length); otherwise the text is marked Unknown.
        if (atomic)
        {
            if (length <= 0) return Unknown(decoded);
            var start = map.Global(from);
            var end = map.GlobalEnd(from + length);
            return end - start == map.RawLength(from, length)
                ? MdTextProjection.CreateOwned(decoded, [new MdSourceSegment(new MdRawRange(0, decoded.Length), new MdRawRange(start, end - start), MdSegmentKind.Atomic)])
                : Unknown(decoded);
        }
        // The non-atomic form pairs each decoded character with one local unit, so a length
        // mismatch leaves the text unmappable.
        if (decoded.Length != length) return Unknown(decoded);
        // Fast path: with a single local start at 0, one body start, no escaped pipes and the
        // range inside TextLength, the whole range becomes one Linear segment.
        if (map.LocalStarts.Length == 1 && map.LocalStarts[0] == 0 && map.BodyStarts.Length == 1 &&
            map.EscapedPipes.Length == 0 && from >= 0 && from <= map.TextLength && length <= map.TextLength - from)
        {
            return MdTextProjection.CreateOwned(
                decoded,
                [new MdSourceSegment(new MdRawRange(0, length), new MdRawRange(map.Global(from), length), MdSegmentKind.Linear)]);
        }
        // Otherwise the loop walks the units one by one. Each unit whose raw width is not 1
        // becomes a one-character Atomic segment, and each run of width-1 units becomes a Linear
        // segment. For example, raw 100, 101, 102 followed by a two-wide unit at 103 gives Linear
        // [0,3)→[100,103) and then Atomic [3,1)→[103,2).
        var segments = new List<MdSourceSegment>();
        var localStart = 0;
        while (localStart < length)
        {
            var rawStart = map.Global(from + localStart);
            if (map.UnitLength(from + localStart) != 1)
            {
                segments.Add(new MdSourceSegment(new MdRawRange(localStart, 1), new MdRawRange(rawStart, map.UnitLength(from + localStart)), MdSegmentKind.Atomic));
                localStart++;
                continue;
            }
            var localEnd = localStart + 1;
            // A run ends at a wider unit or where raw positions stop advancing by one, such as
            // across skipped raw characters.
            while (localEnd < length && map.UnitLength(from + localEnd) == 1 && map.Global(from + localEnd) == rawStart + localEnd - localStart)
                localEnd++;
            var run = localEnd - localStart;
            segments.Add(new MdSourceSegment(new MdRawRange(localStart, run), new MdRawRange(rawStart, run), MdSegmentKind.Linear));
            localStart = localEnd;
        }
        return new MdTextProjection(decoded, segments);
    }

    /// <summary>
    /// With an offset of zero the same instance is returned. Otherwise a new projection is built in
    /// which Unknown segments keep their null raw span, and an overflowing raw start throws
    /// OverflowException.
    /// </summary>
    internal static MdTextProjection Shift(MdTextProjection text, int rawOffset)
    {
        if (rawOffset == 0) return text;
        var segments = new MdSourceSegment[text.SourceSegments.Count];
        for (var i = 0; i < segments.Length; i++)
        {
            var segment = text.SourceSegments[i];
            segments[i] = segment.RawSpan is null
                ? segment
                : new MdSourceSegment(segment.DecodedSpan, new MdRawRange(checked(segment.RawSpan.Value.Start + rawOffset), segment.RawSpan.Value.Length), segment.Kind);
        }
        return MdTextProjection.CreateOwned(text.Text, segments);
    }

    /// <summary>
    /// Decoded spans are moved by the length accumulated so far, while raw spans stay unchanged.
    /// Segments from neighbouring parts are never merged.
    /// </summary>
    internal static MdTextProjection Join(IEnumerable<MdTextProjection> parts)
    {
        using var enumerator = parts.GetEnumerator();
        // With no parts the result is an empty projection. With a single part, that part is
        // returned as is.
        if (!enumerator.MoveNext()) return new MdTextProjection(string.Empty, MdFreeze.Empty<MdSourceSegment>());
        var first = enumerator.Current;
        if (first.Text is null) throw new InvalidOperationException("Cannot concatenate an unprojected region.");
        if (!enumerator.MoveNext()) return first;
        var text = new StringBuilder();
        var segments = new List<MdSourceSegment>();
        Append(first);
        do Append(enumerator.Current); while (enumerator.MoveNext());
        return new MdTextProjection(text.ToString(), segments);

        void Append(MdTextProjection part)
        {
            if (part.Text is null) throw new InvalidOperationException("Cannot concatenate an unprojected region.");
            // While nothing has been appended yet, as for the first part or after empty parts,
            // segments are copied unchanged.
            foreach (var segment in part.SourceSegments)
                segments.Add(text.Length == 0
                    ? segment
                    : new MdSourceSegment(new MdRawRange(text.Length + segment.DecodedSpan.Start, segment.DecodedSpan.Length), segment.RawSpan, segment.Kind));
            text.Append(part.Text);
        }
    }

    /// <summary>
    /// Presents a list of source segments to MapSegments by copying each segment's decoded span,
    /// raw span and kind.
    /// </summary>
    private readonly struct CoreSegments(IReadOnlyList<MdSourceSegment> segments) : IMdMappingSegments
    {
        public int Count => segments.Count;
        public MdMappingSegment Get(int index)
        {
            var segment = segments[index];
            return new(segment.DecodedSpan, segment.RawSpan, segment.Kind);
        }
    }
}
