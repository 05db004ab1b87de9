/*
 * A parse outcome and the severity levels of its diagnostics, with fixed numeric values.
 */
namespace Velbenia.Compilation;

internal enum MdParseStatus
{
    Success = 0,
    Partial = 1,
    Failed = 2,
}

internal enum MdDiagnosticSeverity
{
    Error = 0,
    Warning = 1,
    Information = 2,
}
