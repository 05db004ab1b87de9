/*
 * Public YAML parsing API over a core parser. The options carry limits on input size, nesting
 * depth, node count and scanning work. The parser accepts either a string or UTF-8 bytes, and the
 * resulting document is copied into public nodes, mapping entries and diagnostics. Unlike the
 * Markdown syntax tree, the YAML tree is converted by direct recursion, with each node passing the
 * shared raw text and the cancellation token down to its children and entries.
 */
using Velbenia.Compilation;

namespace Velbenia;

public sealed class YamlParseOptions
{
    /// <summary>
    /// The default limits are powers of two: 4_194_304 is 4 × 1024 × 1024 and 1_048_576 is 1024 ×
    /// 1024.
    /// </summary>
    public YamlParseOptions(
        int maxInputBytes = 4_194_304,
        int maxInputUtf16 = 1_048_576,
        int maxNestingDepth = 128,
        int maxNodes = 131_072,
        int maxScalarUtf16 = 1_048_576,
        int maxScanUnits = 16_777_216)
    {
        Core = new MdYamlOptions(
            maxInputBytes,
            maxInputUtf16,
            maxNestingDepth,
            maxNodes,
            maxScalarUtf16,
            maxScanUnits);
    }

    internal MdYamlOptions Core { get; }
    public int MaxInputBytes => Core.MaxInputBytes;
    public int MaxInputUtf16 => Core.MaxInputUtf16;
    public int MaxNestingDepth => Core.MaxNestingDepth;
    public int MaxNodes => Core.MaxNodes;
    public int MaxScalarUtf16 => Core.MaxScalarUtf16;
    public int MaxScanUnits => Core.MaxScanUnits;
    public string OptionsHash => Core.Hash;
}

public sealed class YamlDiagnostic
{
    internal YamlDiagnostic(MdYamlDiagnostic value)
    {
        Kind = (YamlDiagnosticKind)value.Kind;
        Reason = value.Reason;
        Message = value.Message;
        RawSpan = Velbenia.RawSpan.From(value.RawSpan);
    }

    public YamlDiagnosticKind Kind { get; }
    public string Reason { get; }
    public string Message { get; }
    public RawSpan RawSpan { get; }
}

public sealed class YamlMappingEntry
{
    /// <summary>
    /// Key and value are converted in that order, and each conversion checks the token again.
    /// </summary>
    internal YamlMappingEntry(MdYamlEntry entry, string rawText, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Key = new YamlNode(entry.Key, rawText, cancellationToken);
        Value = new YamlNode(entry.Value, rawText, cancellationToken);
    }

    public YamlNode Key { get; }
    public YamlNode Value { get; }
}

public sealed class YamlNode
{
    private readonly string rawText;

    /// <summary>
    /// The conversion recurses one call level per tree level, so very deep trees use a deep call
    /// stack, and the token is checked at every node.
    /// </summary>
    internal YamlNode(MdYamlSyntaxNode node, string rawText, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        this.rawText = rawText;
        Kind = (MarkdownYamlKind)node.Kind;
        RawSpan = Velbenia.RawSpan.From(node.RawSpan);
        ScalarStyle = (YamlScalarStyle)node.ScalarStyle;
        ScalarKind = (YamlScalarKind)node.ScalarKind;
        Value = node.Value;
        Projection = new MarkdownTextProjection(node.Projection);
        Children = MarkdownCollections.Convert(node.Children,
            child => new YamlNode(child, rawText, cancellationToken));
        Entries = MarkdownCollections.Convert(node.Entries,
            entry => new YamlMappingEntry(entry, rawText, cancellationToken));
        IsComplete = node.IsComplete;
    }

    public MarkdownYamlKind Kind { get; }
    public RawSpan RawSpan { get; }
    public YamlScalarStyle ScalarStyle { get; }
    public YamlScalarKind ScalarKind { get; }
    public string? Value { get; }
    public MarkdownTextProjection Projection { get; }
    public IReadOnlyList<YamlNode> Children { get; }
    public IReadOnlyList<YamlMappingEntry> Entries { get; }
    public bool IsComplete { get; }

    /// <summary>
    /// Every YAML node has a non-null span, so this always returns a string: Start 3 and Length 3
    /// over "a: bcd" gives "bcd".
    /// </summary>
    public string GetRawText() => rawText.Substring(RawSpan.Start, RawSpan.Length);
}

public sealed class YamlDocument
{
    private readonly MdYamlDocument core;

    internal YamlDocument(MdYamlDocument document, CancellationToken cancellationToken)
    {
        core = document;
        RawText = document.RawText;
        ProfileId = document.ProfileId;
        ParserVersion = document.ParserVersion;
        OptionsHash = document.OptionsHash;
        Status = (MarkdownParseStatus)document.Status;
        Root = document.Root is null ? null : new YamlNode(document.Root, RawText, cancellationToken);
        // When the only core diagnostic has kind Canceled, the per-diagnostic token check is
        // skipped, so copying that diagnostic does not throw. With any other set of diagnostics,
        // each copy checks the token. Root conversion above still checks the token at every node.
        var coreCanceled = document.Diagnostics.Count == 1
            && document.Diagnostics[0].Kind == MdYamlDiagnosticKind.Canceled;
        Diagnostics = MarkdownCollections.Convert(document.Diagnostics, diagnostic =>
        {
            if (!coreCanceled) cancellationToken.ThrowIfCancellationRequested();
            return new YamlDiagnostic(diagnostic);
        });
    }

    public string RawText { get; }
    public string ProfileId { get; }
    public string ParserVersion { get; }
    public string OptionsHash { get; }
    public MarkdownParseStatus Status { get; }
    public YamlNode? Root { get; }
    public IReadOnlyList<YamlDiagnostic> Diagnostics { get; }
    public bool HasOriginalUtf8 => core.HasOriginalUtf8;
    public byte[] GetOriginalUtf8() => core.GetOriginalUtf8();
}

public static class YamlParser
{
    /// <summary>
    /// The same token goes both to the core parse and to the conversion of its result, and null
    /// options are passed to the core as null.
    /// </summary>
    public static YamlDocument Parse(
        string rawText,
        YamlParseOptions? options = null,
        CancellationToken cancellationToken = default) =>
        new(MdYamlParser.Parse(rawText, options?.Core, cancellationToken), cancellationToken);

    public static YamlDocument ParseUtf8(
        byte[] rawUtf8,
        YamlParseOptions? options = null,
        CancellationToken cancellationToken = default) =>
        new(MdYamlParser.ParseUtf8(rawUtf8, options?.Core, cancellationToken), cancellationToken);
}
