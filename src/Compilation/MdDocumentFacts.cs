/*
 * Holds what one Markdown parse publishes for a document: the raw text, identity and version
 * strings, option and text hashes, parse status, coverage, and the extracted headings, sections,
 * links, fences, text regions, diagnostics and capabilities. All properties are init-only, so the
 * object is filled once through an initializer, and the required ones must be set for it to
 * compile. Each list starts as MdFreeze.Empty rather than null when it is not set.
 */
namespace Velbenia.Compilation;

/// <summary>
/// Everything one parse publishes about a document; every span is absolute in RawText.
/// </summary>
internal sealed class MdDocumentFacts
{
    internal required string RawText { get; init; }
    internal required string ScopeId { get; init; }
    internal required string SourceId { get; init; }
    /// <summary>
    /// The only identity string that may be left null.
    /// </summary>
    internal string? SourceVersion { get; init; }
    internal required string ParserVersion { get; init; }
    internal required string ProfileId { get; init; }
    internal required string YamlProfileId { get; init; }
    internal required string ContractVersion { get; init; }
    internal required string OptionsHash { get; init; }
    internal required string TextHash { get; init; }
    internal MdParseStatus Status { get; init; }
    internal MdRawRange? BodySpan { get; init; }
    internal MdFrontMatter? FrontMatter { get; init; }
    internal IReadOnlyList<MdHeading> Headings { get; init; } = MdFreeze.Empty<MdHeading>();
    internal IReadOnlyList<MdSection> Sections { get; init; } = MdFreeze.Empty<MdSection>();
    internal IReadOnlyList<MdLink> Links { get; init; } = MdFreeze.Empty<MdLink>();
    internal IReadOnlyList<MdFence> Fences { get; init; } = MdFreeze.Empty<MdFence>();
    internal IReadOnlyList<MdTextRegion> TextRegions { get; init; } = MdFreeze.Empty<MdTextRegion>();
    internal IReadOnlyList<MdDiagnostic> Diagnostics { get; init; } = MdFreeze.Empty<MdDiagnostic>();
    internal IReadOnlyList<MdCapability> Capabilities { get; init; } = MdFreeze.Empty<MdCapability>();
    internal required MdCoverage Coverage { get; init; }
}
