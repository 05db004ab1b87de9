using Velbenia.Compilation;

namespace Velbenia;

/// <summary>
/// A recoverable problem. Ids can be shared between problems; Reason is the short key that separates
/// them, and Origin names the stage that reported it.
/// </summary>
public sealed class MarkdownDiagnostic
{
    internal MarkdownDiagnostic(MdDiagnostic diagnostic)
    {
        Id = diagnostic.Id; Severity = (MarkdownDiagnosticSeverity)diagnostic.Severity; Message = diagnostic.Message;
        RawSpan = Velbenia.RawSpan.From(diagnostic.RawSpan); Origin = diagnostic.Origin; Reason = diagnostic.Reason;
    }
    public string Id { get; }
    public MarkdownDiagnosticSeverity Severity { get; }
    public string Message { get; }
    public RawSpan? RawSpan { get; }
    public string Origin { get; }
    public string? Reason { get; }
}

/// <summary>Whether the profile supports one feature.</summary>
public sealed class MarkdownCapability
{
    internal MarkdownCapability(MdCapability capability)
    {
        Feature = capability.Feature; State = (MarkdownFeatureState)capability.State;
    }
    public string Feature { get; }
    public MarkdownFeatureState State { get; }
}

/// <summary>How completely raw positions and decoded text are mapped, and the regions left out.</summary>
public sealed class MarkdownCoverage
{
    internal MarkdownCoverage(MdCoverage coverage)
    {
        RawPositions = (MarkdownCoverageState)coverage.RawPositions; DecodedMapping = (MarkdownCoverageState)coverage.DecodedMapping;
        UnprojectedRegions = MarkdownCollections.Convert(coverage.UnprojectedRegions, static region => new MarkdownTextRegion(region));
        Reasons = coverage.Reasons;
    }
    public MarkdownCoverageState RawPositions { get; }
    public MarkdownCoverageState DecodedMapping { get; }
    public IReadOnlyList<MarkdownTextRegion> UnprojectedRegions { get; }
    public IReadOnlyList<string> Reasons { get; }
}
