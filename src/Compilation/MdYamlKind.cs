namespace Velbenia.Compilation;

internal enum MdYamlKind
{
    Scalar = 0,
    Sequence = 1,
    Mapping = 2,
}

/// <summary>
/// None is the style of a sequence or mapping node.
/// </summary>
internal enum MdYamlScalarStyle
{
    None = 0,
    Plain = 1,
    SingleQuoted = 2,
    DoubleQuoted = 3,
    Literal = 4,
    Folded = 5,
}

/// <summary>
/// Plain scalars are typed by the YAML 1.2 core schema; quoted and block scalars are strings.
/// None is the kind of a sequence or mapping node.
/// </summary>
internal enum MdYamlScalarKind
{
    None = 0,
    Null = 1,
    Boolean = 2,
    Integer = 3,
    Float = 4,
    String = 5,
}

internal enum MdYamlDiagnosticKind
{
    Syntax = 0,
    Indentation = 1,
    DuplicateKey = 2,
    Unsupported = 3,
    Encoding = 4,
    InputLimit = 5,
    NestingLimit = 6,
    NodeLimit = 7,
    ScalarLimit = 8,
    ScanLimit = 9,
    Canceled = 10,
}
