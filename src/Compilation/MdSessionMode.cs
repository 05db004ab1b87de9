/*
 * The two session modes, delta and full fallback, and the reason codes a fallback can carry; None
 * means there was no fallback.
 */
namespace Velbenia.Compilation;

internal enum MdSessionMode
{
    Delta = 0,
    FullFallback = 1,
}

internal enum MdSessionFallback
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
