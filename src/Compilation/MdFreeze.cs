/*
 * Produces read-only list snapshots. Copy reuses an existing snapshot, maps empty collections to
 * one cached instance per element type and otherwise copies into a new array. Owned wraps the
 * caller's array without copying, so that array must not change afterward.
 */
using System.Collections.ObjectModel;

namespace Velbenia.Compilation;

internal static class MdFreeze
{
    private sealed class Snapshot<T>(T[] values) : ReadOnlyCollection<T>(values);

    private static class EmptyCache<T>
    {
        internal static readonly IReadOnlyList<T> Value = new Snapshot<T>([]);
    }

    internal static IReadOnlyList<T> Copy<T>(IEnumerable<T> values)
    {
        if (values is Snapshot<T> snapshot)
        {
            return snapshot;
        }

        if (values is ICollection<T> { Count: 0 })
        {
            return Empty<T>();
        }

        return Owned([.. values]);
    }

    internal static IReadOnlyList<T> Empty<T>() => EmptyCache<T>.Value;

    internal static IReadOnlyList<T> Owned<T>(T[] values) => values.Length == 0 ? Empty<T>() : new Snapshot<T>(values);
}
