/*
 * Declares the immutable result types of the Markdown layer: YAML front-matter nodes and blocks,
 * headings, sections, fenced code regions, text regions, diagnostics, feature capabilities and
 * coverage summaries. Every value is set once, through a constructor or, for YamlSyntax, an init
 * accessor. Positions are MdRawRange values into the input, and decoded text is an
 * MdTextProjection held by reference. Sections refer to their parents and headings by LocalKey
 * strings rather than by object references. List-valued properties pass through MdFreeze.Copy, so
 * later changes to the lists callers passed in do not show through.
 */
namespace Velbenia.Compilation;

/// <summary>
/// One node of the controlled YAML front-matter subset.
/// </summary>
internal sealed class MdYamlNode
{
    internal MdYamlKind Kind { get; }
    internal MdRawRange? RawSpan { get; }
    internal MdTextProjection? Scalar { get; }
    internal IReadOnlyList<MdYamlNode> Children { get; }

    /// <summary>
    /// Children is frozen through MdFreeze.Copy, and an empty list becomes the shared empty
    /// snapshot; Scalar and RawSpan are each optional, and nothing here ties them to Kind.
    /// </summary>
    internal MdYamlNode(MdYamlKind kind, MdRawRange? rawSpan, MdTextProjection? scalar, IReadOnlyList<MdYamlNode> children)
    {
        Kind = kind;
        RawSpan = rawSpan;
        Scalar = scalar;
        Children = MdFreeze.Copy(children);
    }
}

/// <summary>
/// The YAML front-matter block at the document root. Its Root, when present,
/// owns the parsed key/value tree.
/// </summary>
internal sealed class MdFrontMatter
{
    internal MdFrontMatterState State { get; }
    internal MdRawRange? OpeningSpan { get; }
    internal MdRawRange? YamlSpan { get; }
    internal MdRawRange? ClosingSpan { get; }
    internal MdYamlNode? Root { get; }
    /// <summary>
    /// This is the only property that can be set after construction, in an object initializer
    /// following either constructor.
    /// </summary>
    internal MdYamlDocument? YamlSyntax { get; init; }
    internal MdRawRange? FailureSpan { get; }
    internal int? FailureLine { get; }

    /// <summary>
    /// Leaves FailureSpan and FailureLine null for blocks that carry no failure position.
    /// </summary>
    internal MdFrontMatter(
        MdFrontMatterState state,
        MdRawRange? openingSpan,
        MdRawRange? yamlSpan,
        MdRawRange? closingSpan,
        MdYamlNode? root)
        : this(state, openingSpan, yamlSpan, closingSpan, root, null, null) { }

    internal MdFrontMatter(
        MdFrontMatterState state,
        MdRawRange? openingSpan,
        MdRawRange? yamlSpan,
        MdRawRange? closingSpan,
        MdYamlNode? root,
        MdRawRange? failureSpan,
        int? failureLine)
    {
        State = state;
        OpeningSpan = openingSpan;
        YamlSpan = yamlSpan;
        ClosingSpan = closingSpan;
        Root = root;
        FailureSpan = failureSpan;
        FailureLine = failureLine;
    }
}

/// <summary>
/// A heading as recognized by the standard Markdown layer.
/// </summary>
internal sealed class MdHeading
{
    internal string LocalKey { get; }
    internal int RawLevel { get; }
    internal MdTextProjection Text { get; }
    internal MdRawRange RawSpan { get; }
    /// <summary>
    /// TextRawSpan is optional even though RawSpan is not, while Text keeps the decoded heading
    /// text together with its mapping back to raw positions.
    /// </summary>
    internal MdRawRange? TextRawSpan { get; }
    internal string? Anchor { get; }

    internal MdHeading(string localKey, int rawLevel, MdTextProjection text, MdRawRange rawSpan, MdRawRange? textRawSpan, string? anchor)
    {
        LocalKey = localKey;
        RawLevel = rawLevel;
        Text = text;
        RawSpan = rawSpan;
        TextRawSpan = textRawSpan;
        Anchor = anchor;
    }
}

internal sealed class MdSection
{
    /// <summary>
    /// Sections are linked by strings: ParentLocalKey names another section's LocalKey and
    /// HeadingLocalKey names a heading's LocalKey.
    /// </summary>
    internal string LocalKey { get; }
    internal string? ParentLocalKey { get; }
    internal string? HeadingLocalKey { get; }
    /// <summary>
    /// Both spans are optional and stored as given, with no check that one contains the other.
    /// </summary>
    internal MdRawRange? DirectBodySpan { get; }
    internal MdRawRange? SubtreeSpan { get; }

    internal MdSection(
        string localKey,
        string? parentLocalKey,
        string? headingLocalKey,
        MdRawRange? directBodySpan,
        MdRawRange? subtreeSpan)
    {
        LocalKey = localKey;
        ParentLocalKey = parentLocalKey;
        HeadingLocalKey = headingLocalKey;
        DirectBodySpan = directBodySpan;
        SubtreeSpan = subtreeSpan;
    }
}

/// <summary>
/// A fenced code region as recognized by the standard Markdown layer.
/// The opening and closing markers are kept as ranges separate from
/// <see cref="Content"/>.
/// </summary>
internal sealed class MdFence
{
    internal MdRawRange RawSpan { get; }
    internal MdRawRange OpeningMarkerSpan { get; }
    internal MdRawRange? InfoSpan { get; }
    internal MdRawRange ContentSpan { get; }
    internal MdRawRange? ClosingMarkerSpan { get; }
    /// <summary>
    /// Closed and ClosingMarkerSpan are stored independently, exactly as passed to the constructor.
    /// </summary>
    internal bool Closed { get; }
    internal string Info { get; }
    internal MdTextProjection Content { get; }

    internal MdFence(
        MdRawRange rawSpan,
        MdRawRange openingMarkerSpan,
        MdRawRange? infoSpan,
        MdRawRange contentSpan,
        MdRawRange? closingMarkerSpan,
        bool closed,
        string info,
        MdTextProjection content)
    {
        RawSpan = rawSpan;
        OpeningMarkerSpan = openingMarkerSpan;
        InfoSpan = infoSpan;
        ContentSpan = contentSpan;
        ClosingMarkerSpan = closingMarkerSpan;
        Closed = closed;
        Info = info;
        Content = content;
    }
}

internal sealed class MdTextRegion
{
    /// <summary>
    /// Kind is a free string rather than an enum value.
    /// </summary>
    internal string Kind { get; }
    internal MdRawRange? RawSpan { get; }
    internal MdTextProjection Content { get; }

    internal MdTextRegion(string kind, MdRawRange? rawSpan, MdTextProjection content)
    {
        Kind = kind;
        RawSpan = rawSpan;
        Content = content;
    }
}

internal sealed class MdDiagnostic
{
    internal string Id { get; }
    internal MdDiagnosticSeverity Severity { get; }
    internal string Message { get; }
    internal MdRawRange? RawSpan { get; }
    internal string Origin { get; }

    /// <summary>
    /// Reason is an optional short tag; the directive parser passes tags such as 'missingName' or
    /// 'duplicateAttribute' together with the origin 'directive'.
    /// </summary>
    internal string? Reason { get; }

    internal MdDiagnostic(string id, MdDiagnosticSeverity severity, string message, MdRawRange? rawSpan, string origin, string? reason = null)
    {
        Id = id;
        Severity = severity;
        Message = message;
        RawSpan = rawSpan;
        Origin = origin;
        Reason = reason;
    }
}

internal sealed class MdCapability
{
    internal string Feature { get; }
    internal MdFeatureState State { get; }

    internal MdCapability(string feature, MdFeatureState state)
    {
        Feature = feature;
        State = state;
    }
}

internal sealed class MdCoverage
{
    /// <summary>
    /// Both lists below are frozen on construction, so a coverage result cannot change after it is
    /// built.
    /// </summary>
    internal MdCoverageState RawPositions { get; }
    internal MdCoverageState DecodedMapping { get; }
    internal IReadOnlyList<MdTextRegion> UnprojectedRegions { get; }
    internal IReadOnlyList<string> Reasons { get; }

    internal MdCoverage(
        MdCoverageState rawPositions,
        MdCoverageState decodedMapping,
        IReadOnlyList<MdTextRegion> unprojectedRegions,
        IReadOnlyList<string> reasons)
    {
        RawPositions = rawPositions;
        DecodedMapping = decodedMapping;
        UnprojectedRegions = MdFreeze.Copy(unprojectedRegions);
        Reasons = MdFreeze.Copy(reasons);
    }
}
