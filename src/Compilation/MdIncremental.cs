/*
 * Reparses text incrementally by keeping single-line plain paragraphs from one parse and replaying
 * them in the next one, after shifting them past the edits. A parse session hands an
 * MdParagraphReuse to the parser calls. Its TryParse/CaptureRaw pair serves raw blocks and its
 * TryResolve/CaptureResolved pair serves resolved blocks, all keyed by the block's start offset.
 * ApplyEdits checks and applies the edits, then either reparses from scratch with a named fallback
 * reason or rebases the fragments the edits leave alone and passes them in as the previous map.
 * MdAnalysisSession wraps the same flow for sessions that carry analysis output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Velbenia.Compilation;

/// <summary>
/// Span is in the coordinates of the session's current raw text; ApplyEdits rejects null
/// replacements and spans that are unsorted, overlapping or past the end.
/// </summary>
internal readonly record struct MdTextEdit(MdRawRange Span, string Replacement);

/// <summary>A reusable paragraph together with the work that produced it.</summary>
internal sealed record MdParagraphFragment(LithoParagraph Raw, int LineCount,
  long ParseScan, int ParseOutput)
{
  /// <summary>
  /// Resolved and its two counters stay empty until CaptureResolved fills them; TryResolve replays
  /// the counters only when Resolved is set.
  /// </summary>
  internal LithoParagraph? Resolved { get; init; }
  internal long ResolveScan { get; init; }
  internal int ResolveOutput { get; init; }
  /// <summary>
  /// Set only by a nonzero Rebase, so TryResolve counts the block in RebasedBlocks as well as
  /// ReusedBlocks.
  /// </summary>
  internal bool Rebased { get; init; }

  /// <summary>
  /// Moves every raw and resolved span by offset, or returns null when the paragraph is not the
  /// single-inline, projected, fully resolved shape that can be shifted without reparsing.
  /// </summary>
  internal MdParagraphFragment? Rebase(int offset, CancellationToken cancellationToken)
  {
    // A zero offset keeps the spans but clears Rebased, so a fragment that did not move is not
    // reported as rebased.
    if (offset == 0) return this with { Rebased = false };
    if (Raw.Inlines.Count != 1 || Resolved == null || Resolved.Inlines.Count != 1) return null;
    if (Raw.Inlines[0] is not LithoRawText raw || Resolved.Inlines[0] is not LithoText resolved
      || resolved.Projection == null || resolved.UnresolvedReference != null
      || raw.Map.BodyStarts.Length != 1) return null;
    // Checked additions throw OverflowException instead of wrapping when a shifted offset passes
    // int.MaxValue.
    LithoRawText shiftedRaw = raw with
    {
      Map = raw.Map with {
        BodyStarts = [checked(raw.Map.BodyStarts[0] + offset)], BodyEnd = checked(raw.Map.BodyEnd + offset)
      }
    };
    MdTextProjection projection = resolved.Projection;
    // Only raw spans move and decoded spans stay, e.g. raw start 4 with length 6 and offset 3
    // becomes start 7 with length 6.
    var shiftedSegments = new MdSourceSegment[projection.SourceSegments.Count];
    for (var i = 0; i < shiftedSegments.Length; i++) {
      cancellationToken.ThrowIfCancellationRequested();
      MdSourceSegment segment = projection.SourceSegments[i];
      shiftedSegments[i] = new MdSourceSegment(segment.DecodedSpan,
        segment.RawSpan == null ? null : new MdRawRange(
          checked(segment.RawSpan.Value.Start + offset), segment.RawSpan.Value.Length),
        segment.Kind);
    }
    LithoText shiftedInline = resolved with {
      Span = resolved.Span with {
        Start = checked(resolved.Span.Start + offset), End = checked(resolved.Span.End + offset)
      },
      Projection = MdTextProjection.CreateOwned(projection.Text, shiftedSegments)
    };
    // RawContent is pointed at the shifted raw inline, so the raw and resolved paragraphs describe
    // the same shifted text.
    return this with {
      Raw = Raw with {
        Span = Raw.Span with { Start = checked(Raw.Span.Start + offset), End = checked(Raw.Span.End + offset) },
        Inlines = [shiftedRaw]
      },
      Resolved = Resolved with {
        Span = Resolved.Span with {
          Start = checked(Resolved.Span.Start + offset), End = checked(Resolved.Span.End + offset)
        },
        Inlines = [shiftedInline],
        RawContent = shiftedRaw
      },
      Rebased = true
    };
  }
}

/// <summary>Records single-line plain paragraphs and replays them from a previous parse.</summary>
internal sealed class MdParagraphReuse(IReadOnlyDictionary<int, MdParagraphFragment>? previous = null,
  bool enabled = true)
{
  private readonly IReadOnlyDictionary<int, MdParagraphFragment>? previous = previous;
  private readonly bool enabled = enabled;
  /// <summary>
  /// Fragments seen during this parse, keyed by start offset; the session keeps this map as the
  /// source for the next ApplyEdits.
  /// </summary>
  internal Dictionary<int, MdParagraphFragment> Fragments { get; } = [];
  internal int ReusedBlocks { get; private set; }
  internal int RebasedBlocks { get; private set; }
  internal long ScanUnits { get; private set; }
  internal int OutputItems { get; private set; }

  /// <summary>
  /// Copies the context's final counters so the session can report the totals after parsing ends.
  /// </summary>
  internal void CaptureTotals(MdParseContext context)
  {
    ScanUnits = context.ScanUnits;
    OutputItems = context.OutputItems;
  }

  /// <summary>
  /// Returns the earlier raw paragraph at start when one was recorded, so that block is not parsed
  /// again.
  /// </summary>
  internal bool TryParse(int start, MdParseContext context, out LithoBlock? block, out int lineCount)
  {
    block = null;
    lineCount = 0;
    if (previous == null || !previous.TryGetValue(start, out MdParagraphFragment fragment)) return false;
    // Replays the recorded scan and output counts, so the context totals match what a real parse
    // of that paragraph would add.
    context.Scan(fragment.ParseScan);
    context.Emit(fragment.ParseOutput);
    // Add throws if a fragment at the same start is already recorded in this parse.
    Fragments.Add(start, fragment);
    block = fragment.Raw;
    lineCount = fragment.LineCount;
    return true;
  }

  internal void CaptureRaw(LithoBlock block, int lineCount, MdParseContext context,
    long scanBefore, int outputBefore)
  {
    // Records only a one-line paragraph with one raw inline whose single body start equals the
    // paragraph start and whose text passes Plain.
    if (!enabled || lineCount != 1 || block is not LithoParagraph paragraph
      || paragraph.Inlines.Count != 1 || paragraph.Inlines[0] is not LithoRawText raw
      || raw.Map.BodyStarts.Length != 1 || raw.Map.BodyStarts[0] != paragraph.Span.Start
      || !Plain(raw.Text, context.CancellationToken))
      return;
    // The costs are deltas from counters the caller read before parsing this block.
    Fragments.Add(block.Span.Start, new MdParagraphFragment(paragraph, lineCount,
      context.ScanUnits - scanBefore, context.OutputItems - outputBefore));
  }

  /// <summary>
  /// Accepts text with no leading space that holds only ASCII letters, digits and spaces plus
  /// non-ASCII characters that are not whitespace or U+FEFF. For example "abc é" passes, while
  /// "a-b" and text with a tab fail.
  /// </summary>
  private static bool Plain(string text, CancellationToken cancellationToken)
  {
    if (text.Length == 0 || text[0] == ' ') return false;
    for (var i = 0; i < text.Length; i++) {
      // Checks cancellation once every 128 characters instead of on every character.
      if ((i & 0x7F) == 0) cancellationToken.ThrowIfCancellationRequested();
      char c = text[i];
      if (c is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or ' ')
        && (c < 128 || c is '\uFEFF' || char.IsWhiteSpace(c))) return false;
    }
    return true;
  }

  /// <summary>
  /// Uses the stored resolved paragraph only when block is the very object TryParse returned from
  /// the previous map. A block parsed fresh at the same offset is never swapped out.
  /// </summary>
  internal bool TryResolve(LithoBlock block, MdParseContext context, out LithoBlock? resolved)
  {
    resolved = null;
    if (previous == null
      || !previous.TryGetValue(block.Span.Start, out MdParagraphFragment fragment)
      || !ReferenceEquals(fragment.Raw, block) || fragment.Resolved == null)
      return false;
    context.Scan(fragment.ResolveScan);
    context.Emit(fragment.ResolveOutput);
    resolved = fragment.Resolved;
    // Only reuse counts here; parsed blocks are counted by the session as fragments minus reused.
    ReusedBlocks++;
    if (fragment.Rebased) RebasedBlocks++;
    return true;
  }

  /// <summary>
  /// Updates only fragments already in Fragments, so a block that CaptureRaw turned down never gets
  /// a stored resolved form.
  /// </summary>
  internal void CaptureResolved(LithoBlock block, LithoBlock resolved,
    MdParseContext context, long scanBefore, int outputBefore)
  {
    if (enabled && resolved is LithoParagraph paragraph
      && Fragments.TryGetValue(block.Span.Start, out MdParagraphFragment fragment))
      Fragments[block.Span.Start] = fragment with {
        Resolved = paragraph,
        ResolveScan = context.ScanUnits - scanBefore,
        ResolveOutput = context.OutputItems - outputBefore
      };
  }
}

internal sealed class MdParseSession
{
  private readonly MdOptions options;
  private readonly IReadOnlyDictionary<int, MdParagraphFragment>? fragments;
  private readonly MdAnalysisParts? analysisParts;

  private MdParseSession(MdSyntaxDocument document, MdOptions options, MdParagraphReuse reuse,
    bool supported, MdSessionMode mode, MdSessionFallback fallback, MdAnalysisResult? analysis,
    MdAnalysisParts? analysisParts)
  {
    Document = document;
    this.options = options;
    Analysis = analysis;
    this.analysisParts = analysisParts;
    // Fragments are kept only when the input fit the size limit and parsing succeeded. A null map
    // later makes ApplyEdits fall back with ResourceBoundary.
    fragments = supported && document.Facts.Status == MdParseStatus.Success ? reuse.Fragments : null;
    Mode = mode;
    Fallback = fallback;
    ReusedBlocks = mode == MdSessionMode.Delta ? reuse.ReusedBlocks : 0;
    RebasedBlocks = mode == MdSessionMode.Delta ? reuse.RebasedBlocks : 0;
    // For example, 5 recorded fragments with 3 reused gives 2 parsed blocks.
    ParsedBlocks = supported ? reuse.Fragments.Count - ReusedBlocks : 0;
    ScanUnits = reuse.ScanUnits;
    OutputItems = reuse.OutputItems;
  }

  internal MdSyntaxDocument Document { get; }
  internal MdAnalysisResult? Analysis { get; }
  internal MdSessionMode Mode { get; }
  internal MdSessionFallback Fallback { get; }
  internal int ReusedBlocks { get; }
  internal int RebasedBlocks { get; }
  internal int ParsedBlocks { get; }
  internal long ScanUnits { get; }
  internal int OutputItems { get; }

  internal static MdParseSession Create(string raw, string scopeId, string sourceId,
    string version, MdOptions options, CancellationToken cancellationToken)
    => Parse(raw, scopeId, sourceId, version, options, cancellationToken, MdSessionFallback.InitialParse);

  internal static MdAnalysisSession CreateForAnalysis(string raw, MdAnalysisParts parts,
    string scopeId, string sourceId, string sourceVersion, MdOptions options,
    CancellationToken cancellationToken)
  {
    // Checks the selected parts before any parsing work starts.
    MdAnalysisResult.Validate(parts);
    return new MdAnalysisSession(Parse(raw, scopeId, sourceId, sourceVersion, options,
      cancellationToken, MdSessionFallback.InitialParse, analysisParts: parts));
  }

  private static MdParseSession Parse(string raw, string scopeId, string sourceId, string version,
    MdOptions options, CancellationToken cancellationToken, MdSessionFallback fallback,
    IReadOnlyDictionary<int, MdParagraphFragment>? previous = null, MdAnalysisParts? analysisParts = null)
  {
    ArgumentNullException.ThrowIfNull(raw);
    // Input over MaxInputUtf16 gets a reuse object with no previous map and recording off, so it
    // neither replays nor stores fragments.
    var supported = raw.Length <= options.MaxInputUtf16;
    var reuse = new MdParagraphReuse(supported ? previous : null, supported);
    MdAnalysisResult? analysis = analysisParts == null ? null
      : MdParser.AnalyzeSession(raw, analysisParts.Value, scopeId, sourceId, version,
        options, cancellationToken, reuse);
    MdSyntaxDocument document = analysis == null
      ? MdParser.ParseSession(raw, scopeId, sourceId, version, options, cancellationToken, reuse)
      : new MdSyntaxDocument(
        analysis.PublishSelected<MdDocumentFacts>(facts => facts), analysis.Root);
    // A failed parse that used reused fragments is redone once without them. A "resource" origin
    // or "input" reason gives ResourceBoundary, and anything else gives UnsupportedSyntax. The
    // retry passes no previous map, so it cannot recurse again.
    if (previous != null && document.Facts.Status != MdParseStatus.Success) {
      MdSessionFallback failure = MdSessionFallback.UnsupportedSyntax;
      foreach (MdDiagnostic diagnostic in document.Facts.Diagnostics)
        if (diagnostic.Origin == "resource" || diagnostic.Reason == "input") {
          failure = MdSessionFallback.ResourceBoundary;
          break;
        }
      return Parse(raw, scopeId, sourceId, version, options, cancellationToken, failure,
        analysisParts: analysisParts);
    }
    // Delta mode requires at least one replayed block. A previous map that yields none is reported
    // as FragmentRejected.
    var reused = previous != null && reuse.ReusedBlocks > 0;
    return new MdParseSession(document, options, reuse, supported,
      reused ? MdSessionMode.Delta : MdSessionMode.FullFallback,
      reused ? MdSessionFallback.None : previous != null ? MdSessionFallback.FragmentRejected : fallback,
      analysis, analysisParts);
  }

  /// <summary>
  /// Builds the edited text, then reparses it, passing in the fragments the edits did not touch
  /// after shifting them to their new offsets.
  /// </summary>
  internal MdParseSession ApplyEdits(string expectedTextHash, IReadOnlyList<MdTextEdit> edits,
    string? version, MdOptions? newOptions, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(edits);
    cancellationToken.ThrowIfCancellationRequested();
    if (!string.Equals(expectedTextHash, Document.Facts.TextHash, StringComparison.Ordinal))
      throw new ArgumentException("The expected text hash does not identify this session.", nameof(expectedTextHash));
    var current = Document.Facts.RawText;
    var contentStart = Document.Facts.BodySpan?.Start ?? 0;
    var normalized = new MdTextEdit[edits.Count];
    var length = current.Length;
    var previousEnd = 0;
    var previousStart = -1;
    var paragraphEditable = true;
    for (var i = 0; i < normalized.Length; i++) {
      cancellationToken.ThrowIfCancellationRequested();
      MdTextEdit edit = edits[i];
      // Two insertions at the same offset are rejected, but an edit may start exactly where the
      // previous one ended.
      if (edit.Replacement == null || edit.Span.Start < previousEnd || edit.Span.Start <= previousStart
        || edit.Span.End > current.Length) throw new ArgumentException(
          "Edits must have non-null replacements and sorted, disjoint source ranges.", nameof(edits));
      normalized[i] = edit;
      length = checked(length + edit.Replacement.Length - edit.Span.Length);
      // The fast path stays open only if every edit starts inside the body and neither removes nor
      // inserts a line break.
      paragraphEditable = paragraphEditable & (edit.Span.Start >= contentStart
        && !HasLineBreak(current, edit.Span.Start, edit.Span.Length, cancellationToken)
        && !HasLineBreak(edit.Replacement, 0, edit.Replacement.Length, cancellationToken));
      previousStart = edit.Span.Start; previousEnd = edit.Span.End;
    }
    var builder = new StringBuilder(length);
    var cursor = 0;
    foreach (MdTextEdit edit in normalized) {
      cancellationToken.ThrowIfCancellationRequested();
      builder.Append(current, cursor, edit.Span.Start - cursor); builder.Append(edit.Replacement);
      cursor = edit.Span.End;
    }
    builder.Append(current, cursor, current.Length - cursor);
    var newText = builder.ToString();
    var updatedOptions = newOptions ?? options;
    // The first reason that applies wins: a failed snapshot, then changed options, then a
    // multi-line or pre-body edit, then a missing fragment map.
    var fallback = Document.Facts.Status != MdParseStatus.Success ? MdSessionFallback.HostileSnapshot
      : updatedOptions.Hash != options.Hash ? MdSessionFallback.OptionsChanged
      : !paragraphEditable ? MdSessionFallback.EditOutsideParagraph
      : fragments == null ? MdSessionFallback.ResourceBoundary : MdSessionFallback.None;
    if (fallback != MdSessionFallback.None)
      return Parse(newText, Document.Facts.ScopeId, Document.Facts.SourceId, version,
        updatedOptions, cancellationToken, fallback, analysisParts: analysisParts);
    // Fragment keys are measured from the body start, which is why edit offsets have contentStart
    // subtracted below.
    var starts = new int[fragments.Count];
    var count = 0;
    foreach (var start in fragments.Keys) starts[count++] = start;
    Array.Sort(starts);
    var intersected = new HashSet<int>();
    var delta = new int[normalized.Length + 1];
    for (var i = 0; i < normalized.Length; i++) {
      cancellationToken.ThrowIfCancellationRequested();
      MdTextEdit edit = normalized[i];
      var localStart = edit.Span.Start - contentStart;
      var index = Array.BinarySearch(starts, localStart);
      // Picks the last fragment starting at or before the edit. For starts [0,10,30] and
      // localStart 15, BinarySearch returns ~2, so first is 1.
      var first = index >= 0 ? index : ~index - 1;
      // An edit before the first fragment, or one reaching past its fragment's end, cannot be
      // handled locally, so the text is reparsed in full.
      if (first < 0 || edit.Span.End - contentStart > fragments[starts[first]].Raw.Span.End)
        return Parse(newText, Document.Facts.ScopeId, Document.Facts.SourceId, version,
          updatedOptions, cancellationToken, MdSessionFallback.UnsupportedEdit, analysisParts: analysisParts);
      // A no-op edit (empty span, empty replacement) does not mark its paragraph as touched.
      if (edit.Span.Length != 0 || edit.Replacement.Length != 0) intersected.Add(starts[first]);
      // delta[i] is the net length change of the edits before edit i. For example, replacing 3
      // chars with 5 and then 2 with 0 gives [0, 2, 0].
      delta[i + 1] = checked(delta[i] + edit.Replacement.Length - edit.Span.Length);
    }
    var affectedPrevious = new Dictionary<int, MdParagraphFragment>();
    foreach (KeyValuePair<int, MdParagraphFragment> entry in fragments) {
      cancellationToken.ThrowIfCancellationRequested();
      if (intersected.Contains(entry.Key)) continue;
      SourceSpan oldSpan = entry.Value.Raw.Span;
      // Only paragraphs with a blank line or a text boundary on both sides are carried over, so
      // the new parse sees them as whole blocks.
      if (!Isolated(current, contentStart + oldSpan.Start, contentStart + oldSpan.End, cancellationToken)) continue;
      var low = 0; var high = normalized.Length;
      // low becomes the number of edits ending at or before the fragment, so delta[low] is exactly
      // the shift for that fragment.
      while (low < high) { var mid = low + (high - low) / 2; if (normalized[mid].Span.End <= contentStart + oldSpan.Start) low = mid + 1; else high = mid; }
      MdParagraphFragment? rebased = entry.Value.Rebase(delta[low], cancellationToken);
      if (rebased == null)
        return Parse(newText, Document.Facts.ScopeId, Document.Facts.SourceId, version,
          updatedOptions, cancellationToken, MdSessionFallback.UnsupportedSyntax, analysisParts: analysisParts);
      // Isolation is checked again in the new text, because a nearby edit can remove the blank
      // line around the paragraph.
      if (Isolated(newText, contentStart + rebased.Raw.Span.Start, contentStart + rebased.Raw.Span.End, cancellationToken))
        affectedPrevious.Add(rebased.Raw.Span.Start, rebased);
    }
    // NoReusableBlocks is reported only when nothing survives; with survivors, Parse picks Delta
    // or FragmentRejected itself.
    return Parse(newText, Document.Facts.ScopeId, Document.Facts.SourceId, version, updatedOptions,
      cancellationToken, MdSessionFallback.NoReusableBlocks, affectedPrevious.Count == 0 ? null : affectedPrevious,
      analysisParts);
  }

  /// <summary>
  /// Scans value[start .. start+length) for CR or LF, checking cancellation every 128 indices.
  /// </summary>
  private static bool HasLineBreak(string value, int start, int length,
    CancellationToken cancellationToken)
  {
    for (var i = start; i < start + length; i++) {
      if ((i & 0x7F) == 0) cancellationToken.ThrowIfCancellationRequested();
      if (value[i] is '\n' or '\r') return true;
    }
    return false;
  }

  /// <summary>
  /// True when the text from start to end has a line break on each side followed by a line that is
  /// empty or only spaces and tabs, or when it touches the start or end of the text.
  /// </summary>
  private static bool Isolated(string raw, int start, int end, CancellationToken cancellationToken)
  {
    if (start > 0) {
      if (raw[start - 1] is not ('\n' or '\r')) return false;
      // Steps back over the line break (CRLF counts as two characters) to the last character of
      // the line before.
      var i = start - (raw[start - 1] == '\n' && start > 1 && raw[start - 2] == '\r' ? 2 : 1) - 1;
      while (i >= 0 && raw[i] is ' ' or '\t') { if ((i & 0x7F) == 0) cancellationToken.ThrowIfCancellationRequested(); i--; }
      if (i >= 0 && raw[i] is not ('\n' or '\r')) return false;
    }
    if (end == raw.Length) return true;
    if (raw[end] is not ('\n' or '\r')) return false;
    // Steps past the break after the paragraph, treating CRLF as one break, before checking that
    // the next line is blank.
    end += raw[end] == '\r' && end + 1 < raw.Length && raw[end + 1] == '\n' ? 2 : 1;
    while (end < raw.Length && raw[end] is ' ' or '\t') { if ((end & 0x7F) == 0) cancellationToken.ThrowIfCancellationRequested(); end++; }
    return end == raw.Length || raw[end] is '\n' or '\r';
  }
}

/// <summary>
/// Exposes a parse session that carries analysis output, and forwards its counters and edits to
/// that session.
/// </summary>
internal sealed class MdAnalysisSession
{
  private readonly MdParseSession session;

  internal MdAnalysisSession(MdParseSession session)
  {
    // The check is done here so that the null-forgiving Analysis getter below relies on a non-null
    // value.
    if (session.Analysis == null)
      throw new ArgumentException("An analysis session requires selected outputs.", nameof(session));
    this.session = session;
  }

  internal MdAnalysisResult Analysis => session.Analysis!;
  internal MdSessionMode Mode => session.Mode;
  internal MdSessionFallback Fallback => session.Fallback;
  internal int ReusedBlocks => session.ReusedBlocks;
  internal int RebasedBlocks => session.RebasedBlocks;
  internal int ParsedBlocks => session.ParsedBlocks;
  internal long ScanUnits => session.ScanUnits;
  internal int OutputItems => session.OutputItems;

  /// <summary>
  /// The inner session is re-run with its own analysis parts, and the result is wrapped again; the
  /// constructor check applies to it too.
  /// </summary>
  internal MdAnalysisSession ApplyEdits(string expectedTextHash, IReadOnlyList<MdTextEdit> edits,
    string sourceVersion, MdOptions options, CancellationToken cancellationToken)
    => new(session.ApplyEdits(expectedTextHash, edits, sourceVersion, options, cancellationToken));
}
