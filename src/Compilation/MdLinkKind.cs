namespace Velbenia.Compilation;

internal enum MdLinkKind
{
    Inline = 0,
    ReferenceUse = 1,
    AutoUri = 2,
    AutoEmail = 3,
    ReferenceDefinition = 4,
}

/// <summary>
/// How a link found its destination: directly, through a full, collapsed or shortcut reference, or
/// not at all.
/// </summary>
internal enum MdLinkResolution
{
    Direct = 0,
    FullReference = 1,
    CollapsedReference = 2,
    ShortcutReference = 3,
    UnresolvedReference = 4,
}

internal enum MdLinkEditFailure
{
    None = 0,
    SnapshotMismatch = 1,
    AnalysisIncomplete = 2,
    LinksUnavailable = 3,
    LinkNotFound = 4,
    UnsupportedProfile = 5,
    UnresolvedReference = 6,
    UnsupportedLinkKind = 7,
    UnknownDestinationRange = 8,
    EmptyDestination = 9,
    InvalidDestination = 10,
}
