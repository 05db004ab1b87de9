/*
 * Builds a source edit that replaces a link's destination text with a new destination in which
 * delimiters, '&' and whitespace are written as decimal character references.
 * TryCreateDestinationEdit first checks that the analysis belongs to the given snapshot and parser
 * and that its link data is complete, then looks up the link by index and hands its kind,
 * resolution and target range to TryCreate. TryCreate rejects unsupported cases with a specific
 * failure, encodes the destination character by character, and pairs the original target text with
 * the encoded text in an MdSourceEdit.
 */
using System.Globalization;
using System.Text;

namespace Velbenia.Compilation;


internal static class MdLinkEdits {
    /// <summary>
    /// Returns false with failure set and edit null on any rejection; null arguments throw instead
    /// of producing a failure.
    /// </summary>
    internal static bool TryCreateDestinationEdit(MdSourceSnapshot source,
        MdAnalysisResult analysis, int linkIndex, string destination,
        out MdSourceEdit? edit, out MdLinkEditFailure failure,
        CancellationToken cancellationToken = default) {
        if (source is null) {
            throw new ArgumentNullException(nameof(source));
        }
        if (analysis is null) {
            throw new ArgumentNullException(nameof(analysis));
        }
        if (destination is null) {
            throw new ArgumentNullException(nameof(destination));
        }
        cancellationToken.ThrowIfCancellationRequested();
        edit = null;
        // Validation runs before the index check, so a stale analysis reports SnapshotMismatch
        // even for an out-of-range index.
        failure = ValidateAnalysis(source, analysis.SourceId,
            analysis.SourceVersion, analysis.TextHash, analysis.ParserVersion,
            analysis.Status, analysis.GetAvailability(MdAnalysisParts.Links));
        if (failure != MdLinkEditFailure.None) {
            return false;
        }
        if (linkIndex < 0 || linkIndex >= analysis.Links.Count) {
            failure = MdLinkEditFailure.LinkNotFound;
            return false;
        }
        MdLink link = analysis.Links[linkIndex];
        return TryCreate(source, analysis.ProfileId, link.Kind, link.Resolution,
            link.TargetRawSpan, destination, out edit, out failure,
            cancellationToken);
    }

    /// <summary>
    /// Checks run in order, so an identity or parser version mismatch wins over status, which wins
    /// over link availability; a Partial status is rejected even when links are complete.
    /// </summary>
    internal static MdLinkEditFailure ValidateAnalysis(MdSourceSnapshot source,
        string sourceId, string sourceVersion, string textHash,
        string parserVersion, MdParseStatus status,
        MdAnalysisAvailability linksAvailability) {
        if (source.SourceId != sourceId || source.Version != sourceVersion ||
            source.TextHash != textHash ||
            parserVersion != MdParser.ParserVersion) {
            return MdLinkEditFailure.SnapshotMismatch;
        }
        if (status != MdParseStatus.Success) {
            return MdLinkEditFailure.AnalysisIncomplete;
        }
        if (linksAvailability != MdAnalysisAvailability.Complete) {
            return MdLinkEditFailure.LinksUnavailable;
        }
        return MdLinkEditFailure.None;
    }

    internal static bool TryCreate(MdSourceSnapshot source, string profileId,
        MdLinkKind kind, MdLinkResolution resolution,
        MdRawRange? target, string destination,
        out MdSourceEdit? edit, out MdLinkEditFailure failure,
        CancellationToken cancellationToken) {
        edit = null;
        failure = MdLinkEditFailure.None;
        // The chain stops at the first failing check, so an unresolved reference in an unsupported
        // profile reports UnsupportedProfile; only inline links and the two autolink kinds are
        // accepted.
        if (profileId is not (MdOptions.DefaultProfile or MdOptions.CommonMarkProfile
            or MdOptions.DocsProfile)) {
            failure = MdLinkEditFailure.UnsupportedProfile;
        } else if (resolution == MdLinkResolution.UnresolvedReference) {
            failure = MdLinkEditFailure.UnresolvedReference;
        } else if (kind is not (MdLinkKind.Inline or MdLinkKind.AutoUri
            or MdLinkKind.AutoEmail)) {
            failure = MdLinkEditFailure.UnsupportedLinkKind;
        } else if (target is not { } range || range.End > source.Text.Length ||
            !source.IsBoundary(range.Start) || !source.IsBoundary(range.End)) {
            failure = MdLinkEditFailure.UnknownDestinationRange;
        } else if (destination.Length == 0) {
            failure = MdLinkEditFailure.EmptyDestination;
        } else if (MdHash.InvalidUnicode(destination, cancellationToken) >= 0) {
            failure = MdLinkEditFailure.InvalidDestination;
        }
        if (failure != MdLinkEditFailure.None) {
            return false;
        }
        var encoded = new StringBuilder(destination.Length);
        for (int index = 0; index < destination.Length; index++) {
            if ((index & 127) == 0) {
                cancellationToken.ThrowIfCancellationRequested();
            }
            char current = destination[index];
            // Control characters, including tab, CR and LF, fail the edit instead of being
            // encoded, so the whitespace branch below only encodes non-control whitespace such as
            // U+00A0, which becomes "&#160;".
            if (char.IsControl(current)) {
                failure = MdLinkEditFailure.InvalidDestination;
                return false;
            }
            // Delimiters, '&' and any whitespace become decimal character references. A space
            // gives "&#32;", '(' gives "&#40;", and a literal "&amp;" is written as "&#38;amp;".
            bool structural = current is '(' or ')' or '<' or '>' or '"'
                or '\'' or '\\' or '[' or ']' or ' ' or '&' or '`' or '|';
            if (structural || char.IsWhiteSpace(current)) {
                // The number is the UTF-16 unit value, so '|' yields "&#124;"; surrogate halves
                // are neither structural, whitespace nor control, so they pass through unchanged.
                encoded.Append("&#").Append(((int)current).ToString(
                    CultureInfo.InvariantCulture)).Append(';');
            } else {
                encoded.Append(current);
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        MdRawRange targetRange = target.Value;
        // The edit records the current text at the target range next to the replacement, with the
        // range tied to this snapshot.
        edit = new MdSourceEdit(
            new MdSourceRange(source, targetRange),
            source.Text.Substring(targetRange.Start, targetRange.Length),
            encoded.ToString());
        return true;
    }
}
