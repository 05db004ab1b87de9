/*
 * Raw ranges for front-matter delimiters, YAML and body, plus a failure line.
 */
namespace Velbenia.Compilation;

internal readonly record struct MdFrontMatterEnvelope(
    MdRawRange? Opening,
    MdRawRange? Yaml,
    MdRawRange? Closing,
    MdRawRange? Body,
    int FailureLine);
