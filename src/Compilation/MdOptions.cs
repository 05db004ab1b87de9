/*
 * Holds the fixed budgets and choices for one Markdown parse and derives a hash from them. The two
 * shorter constructors delegate to the full one and fill in Document input and no front-matter
 * recovery. A null profile becomes the default profile constant; any other string is stored
 * unchanged. IsCommonMark and HasFootnotes are exact, case-sensitive comparisons with the profile
 * constants, so any other spelling enables neither. Hash joins every stored value, so two objects
 * with equal fields give the same hash.
 */
using System.Globalization;

namespace Velbenia.Compilation;

/// <summary>
/// Parse options: budgets, profile, input kind and front-matter recovery. A null profile is the
/// default profile; an unknown one parses as the default but keeps its id.
/// </summary>
internal sealed class MdOptions
{
    internal const string DefaultProfile = "lithosharp-markdown/1";
    internal const string CommonMarkProfile = "commonmark/0.31.2";
    internal const string DocsProfile = "velbenia-docs/2";

    /// <summary>
    /// Shortest form: Document input, no front-matter recovery.
    /// </summary>
    internal MdOptions(int maxInputUtf16, int maxOutputItems, int maxNestingDepth, int maxScanUnits, string? profileId, int optionsSchemaVersion)
        : this(MdInputKind.Document, MdFrontMatterRecovery.None, maxInputUtf16, maxOutputItems, maxNestingDepth, maxScanUnits, profileId, optionsSchemaVersion) { }

    internal MdOptions(MdFrontMatterRecovery frontMatterRecovery, int maxInputUtf16, int maxOutputItems, int maxNestingDepth, int maxScanUnits, string? profileId, int optionsSchemaVersion)
        : this(MdInputKind.Document, frontMatterRecovery, maxInputUtf16, maxOutputItems, maxNestingDepth, maxScanUnits, profileId, optionsSchemaVersion) { }

    /// <summary>
    /// Values are stored as given; no budget is range-checked here.
    /// </summary>
    internal MdOptions(MdInputKind inputKind, MdFrontMatterRecovery frontMatterRecovery, int maxInputUtf16, int maxOutputItems, int maxNestingDepth, int maxScanUnits, string? profileId, int optionsSchemaVersion)
    {
        InputKind = inputKind;
        FrontMatterRecovery = frontMatterRecovery;
        MaxInputUtf16 = maxInputUtf16;
        MaxOutputItems = maxOutputItems;
        MaxNestingDepth = maxNestingDepth;
        MaxScanUnits = maxScanUnits;
        ProfileId = profileId ?? DefaultProfile;
        OptionsSchemaVersion = optionsSchemaVersion;
    }

    internal MdInputKind InputKind { get; }
    internal MdFrontMatterRecovery FrontMatterRecovery { get; }
    internal int MaxInputUtf16 { get; }
    internal int MaxOutputItems { get; }
    internal int MaxNestingDepth { get; }
    internal int MaxScanUnits { get; }
    internal string ProfileId { get; }
    internal int OptionsSchemaVersion { get; }

    /// <summary>
    /// A profile id that differs only in case does not count as CommonMark.
    /// </summary>
    internal bool IsCommonMark => ProfileId == CommonMarkProfile;
    /// <summary>
    /// Only the docs profile turns footnotes on; the default and CommonMark profiles never do.
    /// </summary>
    internal bool HasFootnotes => ProfileId == DocsProfile;

    /// <summary>
    /// Every option joined with '/', invariant culture, so any change changes the hash.
    /// </summary>
    internal string Hash => MdHash.Compute(string.Join('/', new[]
    {
        ProfileId,
        OptionsSchemaVersion.ToString(CultureInfo.InvariantCulture),
        MaxInputUtf16.ToString(CultureInfo.InvariantCulture),
        MaxOutputItems.ToString(CultureInfo.InvariantCulture),
        MaxNestingDepth.ToString(CultureInfo.InvariantCulture),
        MaxScanUnits.ToString(CultureInfo.InvariantCulture),
        ((int)InputKind).ToString(CultureInfo.InvariantCulture),
        ((int)FrontMatterRecovery).ToString(CultureInfo.InvariantCulture)
    }));
}
