using System;
using System.Collections.Generic;
using System.Threading;
using Velbenia.Compilation;

namespace Velbenia;

/// <summary>Runtime options that define exact Markdown input, scan, nesting, and output budgets.</summary>
public sealed class MarkdownParseOptions
{
    /// <summary>Creates options for the supported Markdown profile.</summary>
    public MarkdownParseOptions(
        int maxInputUtf16 = 1_048_576,
        int maxOutputItems = 131_072,
        int maxNestingDepth = 200,
        int maxScanUnits = 16_777_216,
        string? profileId = MdOptions.DefaultProfile,
        int optionsSchemaVersion = 1)
    {
        // Omits front-matter recovery and input kind, leaving both to MdOptions. The other
        // overloads differ only by supplying those two values.
        Core = new MdOptions(maxInputUtf16, maxOutputItems, maxNestingDepth, maxScanUnits, profileId, optionsSchemaVersion);
    }

    /// <summary>
    /// Creates options for a specific front-matter recovery policy.
    /// </summary>
    public MarkdownParseOptions(
        MarkdownFrontMatterRecovery frontMatterRecovery,
        int maxInputUtf16 = 1_048_576,
        int maxOutputItems = 131_072,
        int maxNestingDepth = 200,
        int maxScanUnits = 16_777_216,
        string? profileId = MdOptions.DefaultProfile,
        int optionsSchemaVersion = 1)
    {
        // The public enum is cast straight to its internal counterpart. The numeric values of
        // MarkdownFrontMatterRecovery and MdFrontMatterRecovery must stay aligned.
        Core = new MdOptions(
            (MdFrontMatterRecovery)frontMatterRecovery,
            maxInputUtf16,
            maxOutputItems,
            maxNestingDepth,
            maxScanUnits,
            profileId,
            optionsSchemaVersion);
    }

    /// <summary>
    /// Creates options for a native or hosted Markdown entry point.
    /// </summary>
    public MarkdownParseOptions(
        MarkdownInputKind inputKind,
        MarkdownFrontMatterRecovery frontMatterRecovery = MarkdownFrontMatterRecovery.None,
        int maxInputUtf16 = 1_048_576,
        int maxOutputItems = 131_072,
        int maxNestingDepth = 200,
        int maxScanUnits = 16_777_216,
        string? profileId = MdOptions.DefaultProfile,
        int optionsSchemaVersion = 1)
    {
        // Both public enums are cast by numeric value, so MarkdownInputKind and
        // MarkdownFrontMatterRecovery must keep the same values as their internal counterparts.
        Core = new MdOptions(
            (MdInputKind)inputKind,
            (MdFrontMatterRecovery)frontMatterRecovery,
            maxInputUtf16,
            maxOutputItems,
            maxNestingDepth,
            maxScanUnits,
            profileId,
            optionsSchemaVersion);
    }

    /// <summary>
    /// Every public property reads through this single instance. The options value is immutable
    /// after construction.
    /// </summary>
    internal MdOptions Core { get; }

    /// <summary>Gets the maximum number of UTF-16 code units accepted as input.</summary>
    public int MaxInputUtf16 => Core.MaxInputUtf16;

    /// <summary>Gets the maximum number of parser facts retained in the published output.</summary>
    public int MaxOutputItems => Core.MaxOutputItems;

    /// <summary>Gets the maximum nesting depth tracked by the bounded traversal.</summary>
    public int MaxNestingDepth => Core.MaxNestingDepth;

    /// <summary>Gets the maximum number of traversal units that one parse may consume.</summary>
    public int MaxScanUnits => Core.MaxScanUnits;

    /// <summary>Gets the profile identifier for stale-cache detection.</summary>
    public string ProfileId => Core.ProfileId;

    /// <summary>Gets the option hash schema version.</summary>
    public int OptionsSchemaVersion => Core.OptionsSchemaVersion;

    /// <summary>Gets whether malformed YAML front matter can recover text without an opening delimiter.</summary>
    public MarkdownFrontMatterRecovery FrontMatterRecovery => (MarkdownFrontMatterRecovery)Core.FrontMatterRecovery;

    /// <summary>Gets the declared entry-point kind for this options value.</summary>
    public MarkdownInputKind InputKind => (MarkdownInputKind)Core.InputKind;
}

/// <summary>Markdown parser entry points.</summary>
public static class MarkdownParser
{
    /// <summary>Parses one rooted Markdown document in the LithoSharp production profile.</summary>
    public static MarkdownDocument Parse(
        string rawText,
        string scopeId,
        string sourceId,
        string? sourceVersion = null,
        MarkdownParseOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // The wrapper is built before the cancellation check so that a token cancelled during
        // wrapping still throws rather than returning a document.
        var document = new MarkdownDocument(MdParser.Parse(
            rawText,
            scopeId,
            sourceId,
            sourceVersion,
            options?.Core ?? defaultOptions,
            cancellationToken));
        // Checked again after construction because cancellation may arrive after the inner parse
        // has already returned.
        cancellationToken.ThrowIfCancellationRequested();
        return document;
    }

    /// <summary>Creates a bounded public Markdown analysis result for selected non-syntax parts.</summary>
    public static MarkdownAnalysisResult Analyze(
        string rawText,
        MarkdownAnalysisParts parts,
        string scopeId,
        string sourceId,
        string? sourceVersion = null,
        MarkdownParseOptions? options = null,
        CancellationToken cancellationToken = default)
        => new(MdParser.Analyze(rawText, (MdAnalysisParts)parts, scopeId, sourceId, sourceVersion,
            options?.Core ?? defaultOptions, cancellationToken), cancellationToken);

    /// <summary>Analyzes footnotes for a caller-selected Markdown profile.</summary>
    public static MarkdownFootnoteDocument AnalyzeFootnotes(
        string rawText,
        string scopeId,
        string sourceId,
        string? sourceVersion = null,
        MarkdownParseOptions? options = null,
        CancellationToken cancellationToken = default)
        => new(MdFootnotes.Analyze(rawText, scopeId, sourceId, sourceVersion,
            options?.Core ?? new MdOptions(1_048_576, 131_072, 200, 16_777_216, MdOptions.DocsProfile, 1), cancellationToken), cancellationToken);

    /// <summary>
    /// Scans only target-neutral YAML front matter and its diagnostics.
    /// The scan is independent of Markdown body parsing and YAML emission.
    /// </summary>
    public static MarkdownFrontMatterScanResult ScanFrontMatter(
        string rawText,
        MarkdownParseOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Same ordering as Parse. The scan result is wrapped first and then the token is checked
        // once more before returning.
        var result = new MarkdownFrontMatterScanResult(
            MdParser.ScanFrontMatter(
                rawText,
                options?.Core ?? defaultOptions,
                cancellationToken));
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>Creates an explicit one-shot parse session.</summary>
    public static MarkdownAnalysisSession CreateAnalysisSession(string rawText, MarkdownAnalysisParts parts, string scopeId, string sourceId,
        string? sourceVersion = null, MarkdownParseOptions? options = null, CancellationToken cancellationToken = default)
        => new(MdParseSession.CreateForAnalysis(rawText, (MdAnalysisParts)parts, scopeId, sourceId, sourceVersion,
            options?.Core ?? defaultOptions, cancellationToken), cancellationToken);

    /// <summary>Creates one unstarted parsing session.</summary>
    public static MarkdownParseSession CreateSession(
        string rawText,
        string scopeId,
        string sourceId,
        string? sourceVersion = null,
        MarkdownParseOptions? options = null,
        CancellationToken cancellationToken = default)
        => new(MdParseSession.Create(
            rawText,
            scopeId,
            sourceId,
            sourceVersion,
            options?.Core ?? defaultOptions,
            cancellationToken), cancellationToken);

    /// <summary>
    /// Parses one rooted Markdown document as a staged syntax composition.
    /// </summary>
    public static MarkdownSyntaxDocument ParseWithSyntax(
        string rawText,
        string scopeId,
        string sourceId,
        string? sourceVersion = null,
        MarkdownParseOptions? options = null,
        CancellationToken cancellationToken = default)
        => new(MdParser.ParseWithSyntax(
            rawText,
            scopeId,
            sourceId,
            sourceVersion,
            options?.Core ?? defaultOptions,
            cancellationToken), cancellationToken);
    /// <summary>
    /// Shared fallback for every entry point that takes null options, except AnalyzeFootnotes. Its
    /// values match the MarkdownParseOptions constructor defaults, so passing null and passing new
    /// MarkdownParseOptions() use the same limits and profile id.
    /// </summary>
    private static readonly MdOptions defaultOptions = new(1_048_576, 131_072, 200, 16_777_216, MdOptions.DefaultProfile, 1);

}

/// <summary>A coherent selected-view result returned by the public Analyze compatibility API.</summary>
public sealed class MarkdownAnalysisResult
{
    private readonly MarkdownDocument document;
    private readonly MarkdownAnalysisAvailability[] availability;

    /// <summary>
    /// Requested parts and the analysis hash are copied before publishing, so they are set even
    /// when no view produced output.
    /// </summary>
    internal MarkdownAnalysisResult(MdAnalysisResult result, CancellationToken cancellationToken)
    {
        RequestedParts = (MarkdownAnalysisParts)result.RequestedParts;
        AnalysisHash = result.AnalysisHash;
        // Slot i holds the availability reported for the flag 1 << i, while GetAvailability reads
        // slots by the index in its switch. The switch order must therefore follow the bit
        // positions of MarkdownAnalysisParts. Reordering either side would report one view's state
        // under another view's name.
        availability = new MarkdownAnalysisAvailability[8];
        for (var index = 0; index < availability.Length; index++)
            availability[index] = (MarkdownAnalysisAvailability)result.GetAvailability((MdAnalysisParts)(1 << index));
        // Every view property below is null unless its own part completed or partially completed.
        // A null view means it was not requested or did not finish, while an empty list means it
        // completed with no items.
        document = result.PublishSelected(static facts => new MarkdownDocument(facts));
        FrontMatter = HasOutput(MarkdownAnalysisParts.FrontMatter) ? document.FrontMatter : null;
        Headings = HasOutput(MarkdownAnalysisParts.Headings) ? document.Headings : null;
        Sections = HasOutput(MarkdownAnalysisParts.Sections) ? document.Sections : null;
        Links = HasOutput(MarkdownAnalysisParts.Links) ? document.Links : null;
        Fences = HasOutput(MarkdownAnalysisParts.Fences) ? document.Fences : null;
        TextRegions = HasOutput(MarkdownAnalysisParts.TextRegions) ? document.TextRegions : null;
        var unsupported = result.UnsupportedSyntax;
        // Unsupported-syntax candidates are not gated by HasOutput. This list is null only when
        // the underlying result has none, whatever UnsupportedSyntax's availability is.
        UnsupportedSyntax = unsupported is null ? null : MarkdownCollections.Convert(unsupported,
            static candidate => new MarkdownUnsupportedSyntaxCandidate(candidate));
        // The syntax tree is converted only when the Syntax part produced output. Otherwise the
        // conversion and its cancellation checks are skipped entirely.
        var root = HasOutput(MarkdownAnalysisParts.Syntax) ? result.Root : null;
        Root = root is null ? null : MarkdownSyntaxNode.From(root, result.RawText, cancellationToken);
        // Cancellation that arrives while the views are being wrapped still throws, so callers
        // never receive a half-converted result.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>Gets the host-managed logical scope identifier.</summary>
    public string ScopeId => document.ScopeId;

    /// <summary>Gets the host-supplied source identifier.</summary>
    public string SourceId => document.SourceId;

    /// <summary>Gets the host-supplied immutable source version.</summary>
    public string? SourceVersion => document.SourceVersion;

    /// <summary>Gets the parser version recorded with this analysis.</summary>
    public string ParserVersion => document.ParserVersion;

    /// <summary>Gets the options profile used by the parser.</summary>
    public string ProfileId => document.ProfileId;

    /// <summary>Gets the YAML profile used by the parser.</summary>
    public string YamlProfileId => document.YamlProfileId;

    /// <summary>Gets the public analysis contract version.</summary>
    public string ContractVersion => document.ContractVersion;

    /// <summary>Gets the semantic hash of parse-affecting options.</summary>
    public string OptionsHash => document.OptionsHash;

    /// <summary>Gets a content hash usable for cache and stale-result diagnostics.</summary>
    public string TextHash => document.TextHash;

    /// <summary>Gets the lossless parse status.</summary>
    public MarkdownParseStatus Status => document.Status;

    /// <summary>Gets the exact content span after YAML front matter, when present.</summary>
    public RawSpan? BodySpan => document.BodySpan;

    /// <summary>Gets the requested analysis handoff views.</summary>
    public MarkdownAnalysisParts RequestedParts { get; }

    /// <summary>Gets the versioned analysis handoff schema.</summary>
    public int AnalysisSchemaVersion => 1;

    /// <summary>Gets a deterministic hash of the non-syntax analysis handoff projections.</summary>
    public string AnalysisHash { get; }

    /// <summary>Gets YAML front matter as an indivisible top-level fact.</summary>
    public MarkdownFrontMatter? FrontMatter { get; }

    /// <summary>Gets headings from the block scanner view.</summary>
    public IReadOnlyList<MarkdownHeading>? Headings { get; }

    /// <summary>Gets heading sections from the block scanner view.</summary>
    public IReadOnlyList<MarkdownSection>? Sections { get; }

    /// <summary>Gets links from the inline scanner view.</summary>
    public IReadOnlyList<MarkdownLink>? Links { get; }

    /// <summary>Gets fenced code blocks from the block scanner view.</summary>
    public IReadOnlyList<MarkdownFence>? Fences { get; }

    /// <summary>Gets verbatim regions and their producing scanner view.</summary>
    public IReadOnlyList<MarkdownTextRegion>? TextRegions { get; }

    /// <summary>Gets unsupported-syntax candidates without fabricating unsupported semantics.</summary>
    public IReadOnlyList<MarkdownUnsupportedSyntaxCandidate>? UnsupportedSyntax { get; }

    /// <summary>Gets the requested staged syntax tree.</summary>
    public MarkdownSyntaxNode? Root { get; }

    /// <summary>Gets ordered recoverable caller diagnostics.</summary>
    public IReadOnlyList<MarkdownDiagnostic> Diagnostics => document.Diagnostics;

    /// <summary>Gets feature-level support, notices, and limitations for this profile.</summary>
    public IReadOnlyList<MarkdownCapability> Capabilities => document.Capabilities;

    /// <summary>Gets exact byte ranges not consumed by explicit facts.</summary>
    public MarkdownCoverage Coverage => document.Coverage;

    /// <summary>Maps an exact original-text UTF-16 offset to a one-based source position.</summary>
    public MarkdownLinePosition GetLinePosition(int rawOffset) => document.GetLinePosition(rawOffset);

    /// <summary>Returns whether one selected view completed, failed, or was not requested.</summary>
    public MarkdownAnalysisAvailability GetAvailability(MarkdownAnalysisParts part)
    {
        // Only a single flag is accepted. None, combined flags and unknown values throw instead of
        // being merged, because one availability cannot describe several views.
        var index = part switch
        {
            MarkdownAnalysisParts.FrontMatter => 0,
            MarkdownAnalysisParts.Headings => 1,
            MarkdownAnalysisParts.Sections => 2,
            MarkdownAnalysisParts.Links => 3,
            MarkdownAnalysisParts.Fences => 4,
            MarkdownAnalysisParts.TextRegions => 5,
            MarkdownAnalysisParts.Syntax => 6,
            MarkdownAnalysisParts.UnsupportedSyntax => 7,
            _ => throw new ArgumentOutOfRangeException(nameof(part), "Select exactly one analysis part."),
        };
        return availability[index];
    }

    /// <summary>
    /// Availability is looked up through GetAvailability, so an unmapped part throws here as well.
    /// </summary>
    private bool HasOutput(MarkdownAnalysisParts part)
    {
        var state = GetAvailability(part);
        // PartialCompleted counts as output, so partial views are published rather than hidden.
        return state is MarkdownAnalysisAvailability.Completed or MarkdownAnalysisAvailability.PartialCompleted;
    }
}

/// <summary>A bounded unsupported-syntax handoff candidate.</summary>
public sealed class MarkdownUnsupportedSyntaxCandidate
{
    /// <summary>
    /// Every field is copied in the constructor. The public candidate never reads the internal one
    /// again.
    /// </summary>
    internal MarkdownUnsupportedSyntaxCandidate(MdUnsupportedSyntaxCandidate candidate)
    { Kind = (MarkdownUnsupportedSyntaxKind)candidate.Kind; Reason = candidate.Reason; RawSpan = Velbenia.RawSpan.From(candidate.RawSpan); }
    public MarkdownUnsupportedSyntaxKind Kind { get; }
    public string Reason { get; }
    public RawSpan RawSpan { get; }
}

/// <summary>A semantic Markdown table cell with its separate inline content projection.</summary>
public sealed class MarkdownTableCellSyntax
{
    /// <summary>
    /// Row and Column are copied unchanged, and Content is a separate projection from the cell's
    /// raw span.
    /// </summary>
    internal MarkdownTableCellSyntax(MdTableCellSyntax cell)
    { Row = cell.Row; Column = cell.Column; RawSpan = Velbenia.RawSpan.From(cell.RawSpan); Content = new MarkdownTextProjection(cell.Content); }
    public int Row { get; }
    public int Column { get; }
    public RawSpan? RawSpan { get; }
    public MarkdownTextProjection Content { get; }
}

/// <summary>An inside-only directive attribute with exact name and optional value provenance.</summary>
public sealed class MarkdownDirectiveAttribute
{
    /// <summary>
    /// Value is projected only when the attribute has one. Valueless attributes keep a null Value
    /// alongside their optional quote and value spans.
    /// </summary>
    internal MarkdownDirectiveAttribute(MdDirectiveAttribute attribute)
    { Name = attribute.Name; RawSpan = Velbenia.RawSpan.From(attribute.RawSpan); NameRawSpan = Velbenia.RawSpan.From(attribute.NameRawSpan); ValueRawSpan = Velbenia.RawSpan.From(attribute.ValueRawSpan); OpeningQuoteRawSpan = Velbenia.RawSpan.From(attribute.OpeningQuoteRawSpan); ClosingQuoteRawSpan = Velbenia.RawSpan.From(attribute.ClosingQuoteRawSpan); Value = attribute.Value is null ? null : new MarkdownTextProjection(attribute.Value); }
    public string Name { get; }
    public RawSpan RawSpan { get; }
    public RawSpan NameRawSpan { get; }
    public RawSpan? ValueRawSpan { get; }
    public RawSpan? OpeningQuoteRawSpan { get; }
    public RawSpan? ClosingQuoteRawSpan { get; }
    public MarkdownTextProjection? Value { get; }
}

/// <summary>A recognized semantic directive block, including exact marker and header/content coverage.</summary>
public sealed class MarkdownDirectiveSyntax
{
    /// <summary>
    /// Each span and list is converted eagerly. A missing closing marker stays null, and IsComplete
    /// is copied as reported.
    /// </summary>
    internal MarkdownDirectiveSyntax(MdDirectiveSyntax directive)
    {
        Name = directive.Name; NameRawSpan = RawSpan.From(directive.NameRawSpan); OpeningMarkerRawSpan = RawSpan.From(directive.OpeningMarkerRawSpan); HeaderRawSpan = RawSpan.From(directive.HeaderRawSpan);
        ContentRawSpan = RawSpan.From(directive.ContentRawSpan); ClosingMarkerRawSpan = RawSpan.From(directive.ClosingMarkerRawSpan);
        Attributes = MarkdownCollections.Convert(directive.Attributes, static attribute => new MarkdownDirectiveAttribute(attribute));
        Diagnostics = MarkdownCollections.Convert(directive.Diagnostics, static diagnostic => new MarkdownDiagnostic(diagnostic)); IsComplete = directive.IsComplete;
    }
    public string Name { get; }
    public RawSpan NameRawSpan { get; }
    public RawSpan OpeningMarkerRawSpan { get; }
    public RawSpan HeaderRawSpan { get; }
    public RawSpan ContentRawSpan { get; }
    public RawSpan? ClosingMarkerRawSpan { get; }
    public IReadOnlyList<MarkdownDirectiveAttribute> Attributes { get; }
    public IReadOnlyList<MarkdownDiagnostic> Diagnostics { get; }
    public bool IsComplete { get; }
}

/// <summary>A caller-defined footnote definition and all exact raw facts.</summary>
public sealed class MarkdownFootnoteDefinition
{
    internal MarkdownFootnoteDefinition(MdFootnoteDefinitionFacts facts)
    {
        Label = facts.Label; NormalizedLabel = facts.NormalizedLabel; Number = facts.Number; IsDuplicate = facts.IsDuplicate;
        RawSpan = Velbenia.RawSpan.From(facts.RawSpan); LabelRawSpan = Velbenia.RawSpan.From(facts.LabelRawSpan);
        ContentRawSpans = MarkdownCollections.Convert(facts.ContentRawSpans, static span => Velbenia.RawSpan.From(span));
    }
    public string Label { get; }
    public string NormalizedLabel { get; }
    public int? Number { get; }
    public bool IsDuplicate { get; }
    public RawSpan RawSpan { get; }
    public RawSpan LabelRawSpan { get; }
    public IReadOnlyList<RawSpan> ContentRawSpans { get; }
}

/// <summary>A caller-defined footnote reference and optional numbering result.</summary>
public sealed class MarkdownFootnoteReference
{
    internal MarkdownFootnoteReference(MdFootnoteReferenceFacts facts)
    {
        Label = facts.Label; NormalizedLabel = facts.NormalizedLabel; Number = facts.Number; Occurrence = facts.Occurrence;
        RawSpan = Velbenia.RawSpan.From(facts.RawSpan); LabelRawSpan = Velbenia.RawSpan.From(facts.LabelRawSpan);
    }
    public string Label { get; }
    public string NormalizedLabel { get; }
    public int? Number { get; }
    public int Occurrence { get; }
    /// <summary>
    /// A reference counts as resolved exactly when numbering assigned it a number. A null Number
    /// means unresolved.
    /// </summary>
    public bool IsResolved => Number.HasValue;
    public RawSpan RawSpan { get; }
    public RawSpan LabelRawSpan { get; }
}

/// <summary>A bounded raw-native footnote analysis over the body-only projection.</summary>
public sealed class MarkdownFootnoteDocument
{
    internal MarkdownFootnoteDocument(MdFootnoteDocument document, CancellationToken cancellationToken)
    {
        // The analysis handoff is built before the footnote lists. Its own cancellation check can
        // therefore stop construction before any definitions are converted.
        Analysis = new MarkdownAnalysisResult(document.Analysis, cancellationToken);
        Definitions = MarkdownCollections.Convert(document.Definitions, static definition => new MarkdownFootnoteDefinition(definition));
        References = MarkdownCollections.Convert(document.References, static reference => new MarkdownFootnoteReference(reference));
        // Final check so that cancellation during list conversion throws instead of returning
        // partially built footnote facts.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>Gets the non-syntax analysis handoff for the footnote body projection.</summary>
    public MarkdownAnalysisResult Analysis { get; }

    /// <summary>
    /// Definitions in the order supplied by the analysis, including entries flagged IsDuplicate.
    /// </summary>
    public IReadOnlyList<MarkdownFootnoteDefinition> Definitions { get; }

    /// <summary>
    /// References in the order supplied by the analysis. Occurrence and Number are copied as given.
    /// </summary>
    public IReadOnlyList<MarkdownFootnoteReference> References { get; }

    /// <summary>
    /// True only for the profile id that AnalyzeFootnotes falls back to when options are null.
    /// Options built with the MarkdownParseOptions defaults carry "lithosharp-markdown/1", so they
    /// report false here.
    /// </summary>
    public bool IsEnabled => Analysis.ProfileId == MdOptions.DocsProfile;
}
