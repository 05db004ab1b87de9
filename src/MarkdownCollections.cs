using Velbenia.Compilation;

namespace Velbenia;

/// <summary>
/// Builds the read-only lists the public wrappers publish.
/// </summary>
internal static class MarkdownCollections
{
    /// <summary>Converts every item in order into a new frozen list.</summary>
    internal static IReadOnlyList<TOut> Convert<TIn, TOut>(IReadOnlyList<TIn> source, Func<TIn, TOut> convert)
    {
        var result = new TOut[source.Count];
        for (var i = 0; i < result.Length; i++)
            result[i] = convert(source[i]);
        return MdFreeze.Owned(result);
    }

    /// <summary>Wraps the array without copying; the caller must not change it afterwards.</summary>
    internal static IReadOnlyList<T> FromOwned<T>(T[] values) => MdFreeze.Owned(values);
}
