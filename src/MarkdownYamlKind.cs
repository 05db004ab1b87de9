namespace Velbenia;

/// <summary>The kind of a YAML node.</summary>
public enum MarkdownYamlKind
{
    Scalar = 0,
    Sequence = 1,
    Mapping = 2,
}

/// <summary>How a scalar is written; None for sequences and mappings.</summary>
public enum YamlScalarStyle
{
    None = 0,
    Plain = 1,
    SingleQuoted = 2,
    DoubleQuoted = 3,
    Literal = 4,
    Folded = 5,
}

/// <summary>The YAML 1.2 core-schema type of a scalar; None for sequences and mappings.</summary>
public enum YamlScalarKind
{
    None = 0,
    Null = 1,
    Boolean = 2,
    Integer = 3,
    Float = 4,
    String = 5,
}

/// <summary>The kind of a YAML diagnostic.</summary>
public enum YamlDiagnosticKind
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
