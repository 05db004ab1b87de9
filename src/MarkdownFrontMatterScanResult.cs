/*
 * Wraps an internal front matter scan result as a public, immutable object. The constructor copies
 * each field once, casts the status and state values to their public enums, turns each raw range
 * into a RawSpan through RawSpan.From, and converts every internal diagnostic into a
 * MarkdownDiagnostic.
 */
using Velbenia.Compilation;

namespace Velbenia;

public sealed class MarkdownFrontMatterScanResult
{
    internal MarkdownFrontMatterScanResult(MdFrontMatterScanResult result)
    {
        ContractVersion = result.ContractVersion;
        ParserVersion = result.ParserVersion;
        ProfileId = result.ProfileId;
        OptionsHash = result.OptionsHash;
        // A cast keeps the underlying numeric value, so the public and internal enums need
        // matching members with equal values for each status and state.
        Status = (MarkdownParseStatus)result.Status;
        State = (MarkdownFrontMatterScanState)result.State;
        OpeningSpan = RawSpan.From(result.OpeningSpan);
        YamlSpan = RawSpan.From(result.YamlSpan);
        ClosingSpan = RawSpan.From(result.ClosingSpan);
        BodySpan = RawSpan.From(result.BodySpan);
        HeaderSpan = RawSpan.From(result.HeaderSpan);
        FailureSpan = RawSpan.From(result.FailureSpan);
        FailureLine = result.FailureLine;
        Diagnostics = MarkdownCollections.Convert(result.Diagnostics, diagnostic => new MarkdownDiagnostic(diagnostic));
    }

    public string ContractVersion { get; }
    public string ParserVersion { get; }
    public string ProfileId { get; }
    public string OptionsHash { get; }
    public MarkdownParseStatus Status { get; }
    public MarkdownFrontMatterScanState State { get; }
    public RawSpan? OpeningSpan { get; }
    public RawSpan? YamlSpan { get; }
    public RawSpan? ClosingSpan { get; }
    public RawSpan? BodySpan { get; }
    public RawSpan? HeaderSpan { get; }
    public RawSpan? FailureSpan { get; }
    public int? FailureLine { get; }
    public IReadOnlyList<MarkdownDiagnostic> Diagnostics { get; }
}
