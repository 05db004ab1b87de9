using System;

namespace Velbenia.Compilation;

/// <summary>Signals that a resource limit was exceeded.</summary>
internal sealed class MdResourceLimit(string reason) : Exception(reason)
{
    /// <summary>
    /// Keeps the reason also passed to the base exception as its message.
    /// </summary>
    internal string Reason { get; } = reason;
}
