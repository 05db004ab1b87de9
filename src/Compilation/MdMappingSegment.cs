/*
 * Pairs a decoded range with an optional raw range and a segment kind, which is the form
 * MapSegments reads.
 */
namespace Velbenia.Compilation;

internal readonly record struct MdMappingSegment(
	MdRawRange DecodedSpan,
	MdRawRange? RawSpan,
	MdSegmentKind Kind);
