using Velbenia.Compilation;

namespace Velbenia;

/// <summary>
/// The facts one parse publishes about a document. Every span is absolute in the original text.
/// </summary>
public sealed class MarkdownDocument
{
    private readonly string rawText;
    private int[]? lineStarts;

    internal MarkdownDocument(MdDocumentFacts facts)
    {
        rawText = facts.RawText;
        ScopeId = facts.ScopeId; SourceId = facts.SourceId; SourceVersion = facts.SourceVersion;
        ParserVersion = facts.ParserVersion; ProfileId = facts.ProfileId; YamlProfileId = facts.YamlProfileId;
        ContractVersion = facts.ContractVersion; OptionsHash = facts.OptionsHash; TextHash = facts.TextHash;
        Status = (MarkdownParseStatus)facts.Status;
        BodySpan = RawSpan.From(facts.BodySpan);
        FrontMatter = facts.FrontMatter is null ? null : new MarkdownFrontMatter(facts.FrontMatter);
        Headings = MarkdownCollections.Convert(facts.Headings, static heading => new MarkdownHeading(heading));
        Sections = MarkdownCollections.Convert(facts.Sections, static section => new MarkdownSection(section));
        Links = MarkdownCollections.Convert(facts.Links, static link => new MarkdownLink(link));
        Fences = MarkdownCollections.Convert(facts.Fences, static fence => new MarkdownFence(fence));
        TextRegions = MarkdownCollections.Convert(facts.TextRegions, static region => new MarkdownTextRegion(region));
        Diagnostics = MarkdownCollections.Convert(facts.Diagnostics, static diagnostic => new MarkdownDiagnostic(diagnostic));
        Capabilities = MarkdownCollections.Convert(facts.Capabilities, static capability => new MarkdownCapability(capability));
        Coverage = new MarkdownCoverage(facts.Coverage);
    }

    public string ScopeId { get; }
    public string SourceId { get; }
    public string? SourceVersion { get; }
    public string ParserVersion { get; }
    public string ProfileId { get; }
    public string YamlProfileId { get; }
    public string ContractVersion { get; }
    public string OptionsHash { get; }
    public string TextHash { get; }
    public MarkdownParseStatus Status { get; }
    public RawSpan? BodySpan { get; }
    public MarkdownFrontMatter? FrontMatter { get; }
    public IReadOnlyList<MarkdownHeading> Headings { get; }
    public IReadOnlyList<MarkdownSection> Sections { get; }
    public IReadOnlyList<MarkdownLink> Links { get; }
    public IReadOnlyList<MarkdownFence> Fences { get; }
    public IReadOnlyList<MarkdownTextRegion> TextRegions { get; }
    public IReadOnlyList<MarkdownDiagnostic> Diagnostics { get; }
    public IReadOnlyList<MarkdownCapability> Capabilities { get; }
    public MarkdownCoverage Coverage { get; }

    /// <summary>
    /// Maps an exact original-text UTF-16 offset, 0 through the text length, to a one-based line and
    /// column. CRLF, CR and LF each end one line; an offset between CR and LF stays on the CR's line.
    /// </summary>
    public MarkdownLinePosition GetLinePosition(int rawOffset)
    {
        if ((uint)rawOffset > (uint)rawText.Length) throw new ArgumentOutOfRangeException(nameof(rawOffset));
        var starts = lineStarts ??= FindLineStarts(rawText);
        var index = Array.BinarySearch(starts, rawOffset);
        // A miss gives the complement of the next start, so the line is the one before it.
        if (index < 0) index = ~index - 1;
        return new MarkdownLinePosition(index + 1, rawOffset - starts[index] + 1);
    }

    private static int[] FindLineStarts(string text)
    {
        var starts = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            if (text[i] is '\r' or '\n') starts.Add(i + 1);
        }
        return [.. starts];
    }
}

/// <summary>A one-based line and column; columns count UTF-16 units.</summary>
public readonly record struct MarkdownLinePosition(int Line, int Column);
