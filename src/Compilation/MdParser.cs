using System.Security.Cryptography;
using System.Text;

namespace Velbenia.Compilation;

/// <summary>
/// The parser's entry points: front matter, the two engine phases and the published facts. Every
/// entry point runs the one pipeline of Run and differs only in what it keeps of it.
/// </summary>
internal static class MdParser
{
    internal const string ParserVersion = "1/42136e5e42d027dc15b4487b4fe381b21bcaf47ab1d30fb954ec21fbff25560f";
    internal const string ContractVersion = "markdown-facts/1";
    internal const string YamlProfileId = "native-yaml/1";

    internal static MdFrontMatterScanResult ScanFrontMatter(string rawText, MdOptions options, CancellationToken cancellationToken)
        => MdFrontMatterScan.AnalyzeHeader(rawText, options, cancellationToken);

    internal static MdDocumentFacts Parse(string rawText, string scopeId, string sourceId, string? sourceVersion, MdOptions options, CancellationToken cancellationToken)
        => Run(rawText, scopeId, sourceId, sourceVersion, options, cancellationToken, null, MdAnalysisParts.AllFacts).Facts;

    internal static MdAnalysisResult Analyze(string rawText, MdAnalysisParts parts, string scopeId, string sourceId, string? sourceVersion, MdOptions options, CancellationToken cancellationToken)
        => Analysis(rawText, parts, scopeId, sourceId, sourceVersion, options, cancellationToken, null, keepBlocks: false);

    internal static MdAnalysisResult AnalyzeWithBlocks(string rawText, MdAnalysisParts parts, string scopeId, string sourceId, string? sourceVersion, MdOptions options, CancellationToken cancellationToken)
        => Analysis(rawText, parts, scopeId, sourceId, sourceVersion, options, cancellationToken, null, keepBlocks: true);

    internal static MdSyntaxDocument ParseWithSyntax(string rawText, string scopeId, string sourceId, string? sourceVersion, MdOptions options, CancellationToken cancellationToken)
        => Document(Run(rawText, scopeId, sourceId, sourceVersion, options, cancellationToken, null, MdAnalysisParts.AllFacts | MdAnalysisParts.Syntax));

    internal static MdAnalysisResult AnalyzeSession(string rawText, MdAnalysisParts parts, string scopeId, string sourceId, string? sourceVersion, MdOptions options, CancellationToken cancellationToken, MdParagraphReuse reuse)
        => Analysis(rawText, parts, scopeId, sourceId, sourceVersion, options, cancellationToken, reuse, keepBlocks: false);

    internal static MdSyntaxDocument ParseSession(string rawText, string scopeId, string sourceId, string? sourceVersion, MdOptions options, CancellationToken cancellationToken, MdParagraphReuse reuse)
        => Document(Run(rawText, scopeId, sourceId, sourceVersion, options, cancellationToken, reuse, MdAnalysisParts.AllFacts | MdAnalysisParts.Syntax));

    private static MdAnalysisResult Analysis(string rawText, MdAnalysisParts parts, string scopeId, string sourceId, string? sourceVersion, MdOptions options, CancellationToken cancellationToken, MdParagraphReuse? reuse, bool keepBlocks)
    {
        MdAnalysisResult.Validate(parts);
        Outcome outcome = Run(rawText, scopeId, sourceId, sourceVersion, options, cancellationToken, reuse, parts);
        return new MdAnalysisResult(outcome.Facts, outcome.Root, parts,
            outcome.Unsupported ?? MdFreeze.Empty<MdUnsupportedSyntaxCandidate>(),
            keepBlocks ? outcome.Blocks ?? MdFreeze.Empty<LithoBlock>() : null);
    }

    /// <summary>A syntax document always has a root: an empty Document node when none was built.</summary>
    private static MdSyntaxDocument Document(Outcome outcome) =>
        new(outcome.Facts, outcome.Root ?? new MdSyntaxNode(MdSyntaxKind.Document,
            new MdRawRange(0, outcome.Facts.RawText.Length), MdFreeze.Empty<MdSyntaxNode>()));

    private sealed record Outcome(MdDocumentFacts Facts, IReadOnlyList<LithoBlock>? Blocks, MdSyntaxNode? Root,
        List<MdUnsupportedSyntaxCandidate>? Unsupported);

    /// <summary>
    /// The one pipeline: input checks, front matter, block phase, resolve phase, facts, and the
    /// syntax tree and unsupported-syntax scan when parts asks for them. Only null arguments and
    /// cancellation throw; a resource limit ends the work and gives Partial.
    /// </summary>
    private static Outcome Run(string raw, string scopeId, string sourceId, string? sourceVersion, MdOptions options,
        CancellationToken cancellationToken, MdParagraphReuse? reuse, MdAnalysisParts parts)
    {
        ArgumentNullException.ThrowIfNull(raw);
        ArgumentNullException.ThrowIfNull(scopeId);
        ArgumentNullException.ThrowIfNull(sourceId);
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();
        var context = new MdParseContext(options, cancellationToken);
        var facts = new MdFactsBuilder(raw, context);
        int invalid = MdHash.InvalidUnicode(raw, cancellationToken);
        string textHash = invalid < 0 ? MdHash.Compute(raw) : InvalidTextHash(raw);
        if (raw.Length > options.MaxInputUtf16)
        {
            facts.AddDiagnostic(new MdDiagnostic("LMD002", MdDiagnosticSeverity.Error,
                "The input exceeds maxInputUtf16.", null, "input", "input"));
            return new Outcome(facts.Build(scopeId, sourceId, sourceVersion, textHash, "input", null), null, null, null);
        }
        if (invalid >= 0)
        {
            facts.AddDiagnostic(new MdDiagnostic("LMD001", MdDiagnosticSeverity.Error,
                "The input contains an unpaired surrogate.", new MdRawRange(invalid, 1), "input", "invalidUnicode"));
            return new Outcome(facts.Build(scopeId, sourceId, sourceVersion, textHash, "invalidUnicode", null), null, null, null);
        }

        MdFootnoteState? footnotes = options.HasFootnotes ? new MdFootnoteState() : null;
        IReadOnlyList<LithoBlock>? resolved = null;
        MdSyntaxNode? root = null;
        List<MdUnsupportedSyntaxCandidate>? unsupported = (parts & MdAnalysisParts.UnsupportedSyntax) != 0 ? [] : null;
        string? resource = null;
        int bodyStart = raw.Length;
        try
        {
            MdRawRange? body = ReadFrontMatter(raw, options, context, facts);
            facts.BodySpan = body;
            bodyStart = body?.Start ?? raw.Length;
            string bodyText = body is { } span ? raw.Substring(span.Start, span.Length) : string.Empty;
            IReadOnlyList<LithoBlock> blocks = MdBlockParser.Parse(bodyText, context, footnotes, reuse);
            resolved = MdInlineResolver.Resolve(blocks, context, footnotes, reuse);
            facts.CollectBody(resolved);
            if ((parts & MdAnalysisParts.Syntax) != 0)
                root = MdSyntaxFactory.Create(resolved, raw.Length, bodyStart, cancellationToken, facts.Links, context, raw);
            if (unsupported is not null)
                MdUnsupportedSyntax.Collect(bodyText, bodyStart, resolved, facts.OpaqueRanges(), context, unsupported);
        }
        catch (MdResourceLimit limit)
        {
            resource = limit.Reason;
            root = null;
            facts.AddDiagnostic(new MdDiagnostic("LMD003", MdDiagnosticSeverity.Warning,
                "Parsing stopped at a resource limit.", null, "resource", limit.Reason));
        }
        if (footnotes is not null)
        {
            // Footnote diagnostics keep body-relative label spans.
            foreach (MdDiagnostic diagnostic in footnotes.Diagnostics)
                facts.AddDiagnostic(diagnostic.RawSpan is { } span
                    ? new MdDiagnostic(diagnostic.Id, diagnostic.Severity, diagnostic.Message,
                        new MdRawRange(checked(span.Start + bodyStart), span.Length), diagnostic.Origin, diagnostic.Reason)
                    : diagnostic);
        }
        reuse?.CaptureTotals(context);
        cancellationToken.ThrowIfCancellationRequested();
        return new Outcome(facts.Build(scopeId, sourceId, sourceVersion, textHash, null, resource), resolved, root, unsupported);
    }

    /// <summary>
    /// A hash for text that UTF-8 cannot encode: SHA-256 over a 0xFF byte (never in UTF-8) and the
    /// UTF-16LE code units, so it equals no valid text's MdHash.Compute.
    /// </summary>
    private static string InvalidTextHash(string raw)
    {
        byte[] bytes = new byte[1 + raw.Length * 2];
        bytes[0] = 0xFF;
        Encoding.Unicode.GetBytes(raw, 0, raw.Length, bytes, 1);
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Splits off the front matter (not under CommonMark, not for fragments), parses its YAML and
    /// publishes it; returns the body span, null when an unterminated block takes all the input.
    /// </summary>
    private static MdRawRange? ReadFrontMatter(string raw, MdOptions options, MdParseContext context, MdFactsBuilder facts)
    {
        if (options.IsCommonMark || options.InputKind == MdInputKind.Fragment)
            return new MdRawRange(0, raw.Length);
        MdFrontMatterEnvelope envelope = MdFrontMatterScan.Scan(raw, context.CancellationToken, context);
        if (envelope.Opening is not { } opening)
        {
            MdRawRange body = envelope.Body ?? new MdRawRange(0, raw.Length);
            return options.FrontMatterRecovery == MdFrontMatterRecovery.MissingOpening
                ? Recover(raw, body, context, facts) ?? body
                : body;
        }
        MdRawRange yamlSpan = envelope.Yaml ?? new MdRawRange(opening.End, 0);
        MdYamlDocument yaml = ParseYaml(raw, yamlSpan, context);
        if (envelope.Closing is not { } closing)
        {
            facts.Incomplete = true;
            PublishFrontMatter(facts, context, yaml, MdFrontMatterState.Unterminated, opening, yamlSpan, null,
                new MdDiagnostic("LMD004", MdDiagnosticSeverity.Warning,
                    "Frontmatter has no closing delimiter.", opening, "frontmatter", "unterminated"),
                new MdRawRange(raw.Length, 0), envelope.FailureLine);
            return null;
        }
        PublishFrontMatter(facts, context, yaml, MdFrontMatterState.Terminated, opening, yamlSpan, closing, null);
        return envelope.Body ?? new MdRawRange(raw.Length, 0);
    }

    /// <summary>
    /// MissingOpening recovery: the text before the first line that is exactly "---" is front
    /// matter when it parses as a YAML mapping without diagnostics; a warning says so.
    /// </summary>
    private static MdRawRange? Recover(string raw, MdRawRange body, MdParseContext context, MdFactsBuilder facts)
    {
        int marker = MdFrontMatterScan.ClosingLine(raw, body.Start, context, out int bodyStart);
        if (marker < 0) return null;
        var yamlSpan = new MdRawRange(body.Start, marker - body.Start);
        MdYamlDocument yaml = ParseYaml(raw, yamlSpan, context);
        if (yaml.Status != MdParseStatus.Success || yaml.Root is not { Kind: MdYamlKind.Mapping }) return null;
        PublishFrontMatter(facts, context, yaml, MdFrontMatterState.Recovered, null, yamlSpan, new MdRawRange(marker, 3),
            new MdDiagnostic("LMD005", MdDiagnosticSeverity.Warning,
                "Front matter has no opening delimiter; the text before the first '---' line was taken as YAML.",
                yamlSpan, "frontmatter", "missingOpening"));
        return new MdRawRange(bodyStart, raw.Length - bodyStart);
    }

    private static MdYamlDocument ParseYaml(string raw, MdRawRange span, MdParseContext context)
    {
        context.Scan(span.Length);
        MdYamlDocument yaml = MdYamlParser.Parse(raw.Substring(span.Start, span.Length), null, context.CancellationToken);
        // The YAML parser reports cancellation as a diagnostic; Markdown entry points throw.
        context.CancellationToken.ThrowIfCancellationRequested();
        return yaml;
    }

    /// <summary>
    /// Sets the front matter with its YAML tree, adds warning, then publishes the YAML's text
    /// region and its diagnostics (LMD006, origin "yaml", the YAML reason), shifted to raw offsets;
    /// any YAML diagnostic makes the document Partial.
    /// </summary>
    private static void PublishFrontMatter(MdFactsBuilder facts, MdParseContext context, MdYamlDocument yaml,
        MdFrontMatterState state, MdRawRange? opening, MdRawRange span, MdRawRange? closing, MdDiagnostic? warning,
        MdRawRange? failureSpan = null, int? failureLine = null)
    {
        facts.FrontMatter = new MdFrontMatter(state, opening, span, closing,
            YamlNode(yaml.Root, span.Start, context), failureSpan, failureLine)
        { YamlSyntax = yaml };
        if (warning is not null) facts.AddDiagnostic(warning);
        facts.AddRegion("frontMatter", span, MdTextProjection.CreateOwned(yaml.RawText,
            span.Length == 0 ? [] : [new MdSourceSegment(new MdRawRange(0, span.Length), span, MdSegmentKind.Linear)]));
        foreach (MdYamlDiagnostic diagnostic in yaml.Diagnostics)
        {
            bool limit = diagnostic.Kind >= MdYamlDiagnosticKind.InputLimit;
            facts.AddDiagnostic(new MdDiagnostic("LMD006", limit ? MdDiagnosticSeverity.Warning : MdDiagnosticSeverity.Error,
                diagnostic.Message, new MdRawRange(checked(diagnostic.RawSpan.Start + span.Start), diagnostic.RawSpan.Length),
                "yaml", diagnostic.Reason));
        }
        if (yaml.Status != MdParseStatus.Success) facts.Incomplete = true;
    }

    /// <summary>
    /// The published YAML tree with raw spans and scalar projections shifted to raw offsets. A
    /// mapping's Children alternate key and value: key 1, value 1, key 2, value 2, and so on.
    /// </summary>
    private static MdYamlNode? YamlNode(MdYamlSyntaxNode? node, int offset, MdParseContext context)
    {
        if (node is null) return null;
        context.Scan();
        var children = new List<MdYamlNode>();
        if (node.Kind == MdYamlKind.Mapping)
        {
            foreach (MdYamlEntry entry in node.Entries)
            {
                children.Add(YamlNode(entry.Key, offset, context)!);
                children.Add(YamlNode(entry.Value, offset, context)!);
            }
        }
        else
        {
            foreach (MdYamlSyntaxNode child in node.Children) children.Add(YamlNode(child, offset, context)!);
        }
        return new MdYamlNode(node.Kind, new MdRawRange(checked(node.RawSpan.Start + offset), node.RawSpan.Length),
            node.Kind == MdYamlKind.Scalar ? MdSourceMapping.Shift(node.Projection, offset) : null, children);
    }
}
