namespace Velbenia.Compilation;

/// <summary>
/// Parses one document of the native-yaml/1 front-matter subset.
/// </summary>
internal static class MdYamlParser
{
    internal static MdYamlDocument Parse(string rawText, MdYamlOptions? options, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    internal static MdYamlDocument ParseUtf8(byte[] rawUtf8, MdYamlOptions? options, CancellationToken cancellationToken)
        => throw new NotImplementedException();
}
