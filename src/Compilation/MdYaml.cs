/*
 * Defines validated YAML input limits and the immutable result types: diagnostics, key/value
 * entries, syntax nodes and a document. The options reduce to a hash string that the document
 * keeps in place of the options object. Nodes and documents copy their incoming lists through
 * MdFreeze.Copy at construction, and the document derives its parse status from its diagnostics
 * and root.
 */
namespace Velbenia.Compilation;

/// <summary>Option-sensitive, finite native-YAML/1 input limits.</summary>
internal sealed class MdYamlOptions
{
    internal MdYamlOptions(
        int maxInputBytes = 4 * 1024 * 1024,
        int maxInputUtf16 = 1024 * 1024,
        int maxNestingDepth = 128,
        int maxNodes = 131072,
        int maxScalarUtf16 = 1024 * 1024,
        int maxScanUnits = 16777216)
    {
        // Every limit must be at least 1, and nesting may not exceed 256. Any violation reports
        // maxInputBytes as the parameter name, whichever limit was wrong.
        if (maxInputBytes < 1 || maxInputUtf16 < 1 || maxNestingDepth < 1 || maxNestingDepth > 256
            || maxNodes < 1 || maxScalarUtf16 < 1 || maxScanUnits < 1)
            throw new ArgumentOutOfRangeException(nameof(maxInputBytes), "Limits must be positive; nesting must not exceed 256.");
        MaxInputBytes = maxInputBytes;
        MaxInputUtf16 = maxInputUtf16;
        MaxNestingDepth = maxNestingDepth;
        MaxNodes = maxNodes;
        MaxScalarUtf16 = maxScalarUtf16;
        MaxScanUnits = maxScanUnits;
    }

    internal int MaxInputBytes { get; }
    internal int MaxInputUtf16 { get; }
    internal int MaxNestingDepth { get; }
    internal int MaxNodes { get; }
    internal int MaxScalarUtf16 { get; }
    internal int MaxScanUnits { get; }

    /// <summary>
    /// Recomputed on each access. It hashes the profile id and the six limits as invariant-culture
    /// decimals joined by '/', so equal limits give the same input string regardless of the current
    /// culture.
    /// </summary>
    internal string Hash => MdHash.Compute(string.Join('/', new[]
    {
        MdParser.YamlProfileId,
        MaxInputBytes.ToString(System.Globalization.CultureInfo.InvariantCulture),
        MaxInputUtf16.ToString(System.Globalization.CultureInfo.InvariantCulture),
        MaxNestingDepth.ToString(System.Globalization.CultureInfo.InvariantCulture),
        MaxNodes.ToString(System.Globalization.CultureInfo.InvariantCulture),
        MaxScalarUtf16.ToString(System.Globalization.CultureInfo.InvariantCulture),
        MaxScanUnits.ToString(System.Globalization.CultureInfo.InvariantCulture)
    }));
}

internal sealed class MdYamlDiagnostic(MdYamlDiagnosticKind kind, string reason, string message, MdRawRange rawSpan)
{
    internal MdYamlDiagnosticKind Kind { get; } = kind;
    internal string Reason { get; } = reason;
    internal string Message { get; } = message;
    internal MdRawRange RawSpan { get; } = rawSpan;
}

internal sealed class MdYamlEntry(MdYamlSyntaxNode key, MdYamlSyntaxNode value)
{
    internal MdYamlSyntaxNode Key { get; } = key;
    internal MdYamlSyntaxNode Value { get; } = value;
}

internal sealed class MdYamlSyntaxNode
{
    internal MdYamlSyntaxNode(MdYamlKind kind, MdRawRange rawSpan, MdYamlScalarStyle scalarStyle,
        MdYamlScalarKind scalarKind, MdTextProjection projection,
        IReadOnlyList<MdYamlSyntaxNode> children, IReadOnlyList<MdYamlEntry> entries, bool isComplete)
    {
        Kind = kind;
        RawSpan = rawSpan;
        ScalarStyle = scalarStyle;
        ScalarKind = scalarKind;
        Projection = projection;
        Children = MdFreeze.Copy(children);
        Entries = MdFreeze.Copy(entries);
        IsComplete = isComplete;
    }

    internal MdYamlKind Kind { get; }
    internal MdRawRange RawSpan { get; }
    internal MdYamlScalarStyle ScalarStyle { get; }
    internal MdYamlScalarKind ScalarKind { get; }
    /// <summary>
    /// Read through the projection on each access, not stored separately.
    /// </summary>
    internal string Value => Projection.Text;
    internal MdTextProjection Projection { get; }
    internal IReadOnlyList<MdYamlSyntaxNode> Children { get; }
    internal IReadOnlyList<MdYamlEntry> Entries { get; }
    internal bool IsComplete { get; }
}

internal sealed class MdYamlDocument
{
    /// <summary>
    /// Exposed only through GetOriginalUtf8, which returns a clone, so changes made by a caller do
    /// not reach the stored bytes.
    /// </summary>
    private readonly byte[]? originalUtf8;

    internal MdYamlDocument(string rawText, byte[]? originalUtf8, MdYamlOptions options,
        MdYamlSyntaxNode? root, IReadOnlyList<MdYamlDiagnostic> diagnostics)
    {
        RawText = rawText;
        this.originalUtf8 = originalUtf8;
        OptionsHash = options.Hash;
        Root = root;
        Diagnostics = MdFreeze.Copy(diagnostics);
        // No diagnostics means Success even when root is null. Diagnostics with no root mean
        // Failed; diagnostics with a root mean Partial.
        Status = diagnostics.Count == 0 ? MdParseStatus.Success :
            root is null ? MdParseStatus.Failed : MdParseStatus.Partial;
    }

    internal string RawText { get; }
    internal string ProfileId => MdParser.YamlProfileId;
    internal string ParserVersion => MdParser.ParserVersion;
    internal string OptionsHash { get; }
    internal MdParseStatus Status { get; }
    internal MdYamlSyntaxNode? Root { get; }
    internal IReadOnlyList<MdYamlDiagnostic> Diagnostics { get; }
    internal bool HasOriginalUtf8 => originalUtf8 is not null;

    internal byte[]? GetOriginalUtf8() => originalUtf8 is null ? null : (byte[])originalUtf8.Clone();
}
