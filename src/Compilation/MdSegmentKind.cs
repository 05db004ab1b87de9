/*
 * Linear segments map unit for unit; Atomic segments map decoded text as a whole.
 */
namespace Velbenia.Compilation;

internal enum MdSegmentKind
{
    Unknown = 0,
    Linear = 1,
    Atomic = 2,
}

internal enum MdMappingPrecision
{
    Unknown = 0,
    Conservative = 1,
    Atomic = 2,
    Exact = 3,
}
