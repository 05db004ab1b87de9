/*
 * Wraps the parsed document facts with the set of requested analysis parts. Each part's output is
 * exposed only when that part was requested and the parse did not fail. An analysis hash is
 * derived from the options hash and the requested flags. Availability is decided one flag at a
 * time by GetAvailability, which both the gated properties and the constructor reuse through
 * HasOutput.
 */
using System.Globalization;

namespace Velbenia.Compilation;

internal sealed class MdAnalysisResult
{
    private readonly MdDocumentFacts facts;

    /// <summary>
    /// Shorthand for results with no unsupported-syntax candidates or blocks; the empty candidate
    /// list is dropped anyway unless that part is available.
    /// </summary>
    internal MdAnalysisResult(
        MdDocumentFacts facts,
        MdSyntaxNode? root,
        MdAnalysisParts requestedParts)
        : this(
            facts,
            root,
            requestedParts,
            MdFreeze.Empty<MdUnsupportedSyntaxCandidate>(),
            null)
    {
    }

    internal MdAnalysisResult(
        MdDocumentFacts facts,
        MdSyntaxNode? root,
        MdAnalysisParts requestedParts,
        IReadOnlyList<MdUnsupportedSyntaxCandidate> unsupportedSyntax,
        IReadOnlyList<LithoBlock>? blocks)
    {
        if (facts is null)
        {
            throw new ArgumentNullException(nameof(facts));
        }

        // Rejecting stray bits first means later flag tests only see known parts.
        Validate(requestedParts);
        // These three assignments must come before the UnsupportedSyntax line, because HasOutput
        // reads facts.Status, Root and RequestedParts.
        this.facts = facts;
        Root = root;
        RequestedParts = requestedParts;
        UnsupportedSyntax = HasOutput(MdAnalysisParts.UnsupportedSyntax)
            ? MdFreeze.Copy(unsupportedSyntax)
            : null;
        // Blocks are kept whenever they are supplied, with no availability gate.
        Blocks = blocks is null ? null : MdFreeze.Copy(blocks);
        // The hash covers only the options hash and the numeric requested-parts value, so two
        // texts parsed with the same options and parts share it.
        AnalysisHash = MdHash.Compute(
            "{\"analysisSchemaVersion\":1,\"optionsHash\":\"" +
            facts.OptionsHash + "\",\"requestedParts\":" +
            ((int)requestedParts).ToString(CultureInfo.InvariantCulture) +
            "}");
    }

    internal int AnalysisSchemaVersion => 1;

    internal string RawText => facts.RawText;

    internal string ScopeId => facts.ScopeId;

    internal string SourceId => facts.SourceId;

    internal string SourceVersion => facts.SourceVersion;

    internal string ParserVersion => facts.ParserVersion;

    internal string ProfileId => facts.ProfileId;

    internal string YamlProfileId => facts.YamlProfileId;

    internal string ContractVersion => facts.ContractVersion;

    internal string OptionsHash => facts.OptionsHash;

    internal string TextHash => facts.TextHash;

    internal MdParseStatus Status => facts.Status;

    internal MdRawRange? BodySpan => facts.BodySpan;

    internal IReadOnlyList<MdDiagnostic> Diagnostics => facts.Diagnostics;

    internal IReadOnlyList<MdCapability> Capabilities => facts.Capabilities;

    internal MdCoverage Coverage => facts.Coverage;

    /// <summary>
    /// Each gated accessor yields null when its part was not requested or the parse failed.
    /// </summary>
    internal MdFrontMatter? FrontMatter =>
        HasOutput(MdAnalysisParts.FrontMatter) ? facts.FrontMatter : null;

    internal IReadOnlyList<MdHeading>? Headings =>
        HasOutput(MdAnalysisParts.Headings) ? facts.Headings : null;

    internal IReadOnlyList<MdSection>? Sections =>
        HasOutput(MdAnalysisParts.Sections) ? facts.Sections : null;

    internal IReadOnlyList<MdLink>? Links =>
        HasOutput(MdAnalysisParts.Links) ? facts.Links : null;

    internal IReadOnlyList<MdFence>? Fences =>
        HasOutput(MdAnalysisParts.Fences) ? facts.Fences : null;

    internal IReadOnlyList<MdTextRegion>? TextRegions =>
        HasOutput(MdAnalysisParts.TextRegions) ? facts.TextRegions : null;

    internal MdSyntaxNode? Root { get; }

    internal IReadOnlyList<MdUnsupportedSyntaxCandidate>? UnsupportedSyntax { get; }

    internal IReadOnlyList<LithoBlock>? Blocks { get; }

    internal MdAnalysisParts RequestedParts { get; }

    internal string AnalysisHash { get; }

    /// <summary>
    /// Gives the callback the full facts, bypassing the requested-parts gating of the accessors.
    /// </summary>
    internal TResult PublishSelected<TResult>(
        Func<MdDocumentFacts, TResult> publish)
        => publish(facts);

    internal static void Validate(MdAnalysisParts parts)
    {
        if ((parts & ~MdAnalysisParts.Complete) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(parts));
        }
    }

    internal MdAnalysisAvailability GetAvailability(MdAnalysisParts part)
    {
        // Accepts exactly one known flag: a value of 4 passes since 4 & 3 is 0, while 6 fails
        // since 6 & 5 is 4, and 0 or negative values fail outright.
        int value = (int)part;
        if (value <= 0 ||
            (part & ~MdAnalysisParts.Complete) != 0 ||
            (value & (value - 1)) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(part));
        }

        bool requested = (RequestedParts & part) != 0;
        if (!requested)
        {
            return MdAnalysisAvailability.NotRequested;
        }

        // A failed parse makes every requested part unavailable; syntax also needs a root.
        if (facts.Status == MdParseStatus.Failed ||
            (part == MdAnalysisParts.Syntax && Root is null))
        {
            return MdAnalysisAvailability.Unavailable;
        }

        // Any status other than Failed or Partial counts as complete.
        if (facts.Status != MdParseStatus.Partial)
        {
            return MdAnalysisAvailability.Complete;
        }

        return MdAnalysisAvailability.Partial;
    }

    private bool HasOutput(MdAnalysisParts part)
    {
        MdAnalysisAvailability availability = GetAvailability(part);
        return availability is MdAnalysisAvailability.Complete or
            MdAnalysisAvailability.Partial;
    }
}
