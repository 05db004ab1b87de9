/*
 * Builds a source edit that replaces the destination of one analyzed link, in try-pattern style.
 * Null arguments and a canceled token throw, while other problems return false with a failure
 * code. The analysis is first checked against the source snapshot, its status and whether link
 * data is available. The link is then looked up by index, and only after both checks pass does the
 * core edit builder run on that link's kind, resolution and target span.
 */
using Velbenia.Compilation;

namespace Velbenia;

public static class MarkdownLinkEdits
{
    public static bool TryCreateDestinationEdit(
        SourceSnapshot source,
        MarkdownAnalysisResult analysis,
        int linkIndex,
        string destination,
        out SourceEdit? edit,
        out MarkdownLinkEditFailure failure,
        CancellationToken cancellationToken = default)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        if (analysis is null) throw new ArgumentNullException(nameof(analysis));
        if (destination is null) throw new ArgumentNullException(nameof(destination));
        cancellationToken.ThrowIfCancellationRequested();
        edit = null;
        failure = (MarkdownLinkEditFailure)MdLinkEdits.ValidateAnalysis(
            source.Core,
            analysis.SourceId,
            analysis.SourceVersion,
            analysis.TextHash,
            analysis.ParserVersion,
            (MdParseStatus)analysis.Status,
            (MdAnalysisAvailability)analysis.GetAvailability(MarkdownAnalysisParts.Links));
        if (failure != MarkdownLinkEditFailure.None) return false;
        // The unsigned cast folds negative indexes into the same bound check: -1 becomes
        // uint.MaxValue, which is never below the link count.
        if ((uint)linkIndex >= (uint)analysis.Links.Count)
        {
            failure = MarkdownLinkEditFailure.LinkNotFound;
            return false;
        }
        var link = analysis.Links[linkIndex];
        var ok = MdLinkEdits.TryCreate(
            source.Core,
            analysis.ProfileId,
            (MdLinkKind)link.Kind,
            (MdLinkResolution)link.Resolution,
            link.TargetRawSpan is { } s ? new MdRawRange(s.Start, s.Length) : null,
            destination,
            out var core,
            out var internalFailure,
            cancellationToken);
        failure = (MarkdownLinkEditFailure)internalFailure;
        edit = core is null ? null : new SourceEdit(core);
        return ok;
    }
}
