/*
 * Enums that say whether a session edit was applied as a delta or fell back to a full parse, and
 * why.
 */
namespace Velbenia;

public enum MarkdownSessionMode
{
    Delta = 0,
    FullFallback = 1,
}

public enum MarkdownSessionFallback
{
    None = 0,
    InitialParse = 1,
    HostileSnapshot = 2,
    OptionsChanged = 3,
    EditOutsideParagraph = 4,
    ResourceBoundary = 5,
    UnsupportedEdit = 6,
    UnsupportedSyntax = 7,
    FragmentRejected = 8,
    NoReusableBlocks = 9,
}
