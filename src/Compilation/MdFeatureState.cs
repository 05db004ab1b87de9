/*
 * Two state enums: a feature's support level and whether coverage is complete.
 */
namespace Velbenia.Compilation;

internal enum MdFeatureState
{
    Supported = 0,
    Disabled = 1,
    Unsupported = 2,
}

internal enum MdCoverageState
{
    Complete = 0,
    Partial = 1,
}
