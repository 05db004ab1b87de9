/*
 * Enums that classify Markdown feature support and analysis coverage.
 */
namespace Velbenia;

public enum MarkdownFeatureState
{
    Supported = 0,
    Disabled = 1,
    Unsupported = 2,
}

public enum MarkdownCoverageState
{
    Complete = 0,
    Partial = 1,
}
