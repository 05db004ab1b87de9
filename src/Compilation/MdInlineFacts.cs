using System;
using System.Collections.Generic;
using System.Threading;

namespace Velbenia.Compilation;

/// <summary>Neutral helpers over Litho's inline tree.</summary>
internal static class MdInlineFacts
{
    /// <summary>Returns the text carried by a leaf inline node, or <see langword="null"/> for other nodes.</summary>
    internal static string LeafText(LithoInline node)
    {
        return node switch
        {
            LithoText text => text.Text,
            LithoCodeSpan code => code.Code,
            LithoAutolink link => link.Text,
            LithoMathInline math => math.Content,
            LithoLineBreak => "\n",
            LithoRawText => throw new InvalidOperationException("Unresolved raw text reached text projection."),
            _ => null,
        };
    }

    /// <summary>
    /// Coalesces projected leaf texts in walk (document) order into one projection.
    /// <paramref name="includeImageLabels"/> controls whether image labels take part in the walk.
    /// </summary>
    internal static MdTextProjection Text(IReadOnlyList<LithoInline> inlines, CancellationToken cancellationToken,
        bool includeImageLabels = true)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A single leaf returns its own projection directly, with no join.
        if (inlines.Count == 1 && LeafText(inlines[0]) is { } only)
        {
            // Nodes without a projection fall back to an unknown-source mapping of their text.
            var single = inlines[0].Projection ?? MdSourceMapping.Unknown(only);
            cancellationToken.ThrowIfCancellationRequested();
            if (single.Text is null) throw new InvalidOperationException("Cannot concatenate an unprojected region.");
            return single;
        }

        var parts = new List<MdTextProjection>();
        foreach (var (node, isExit) in LithoInline.Walk(inlines, includeImageLabels, cancellationToken))
        {
            // Skips exit events, so each leaf counts once, and non-leaf nodes, whose LeafText is null.
            if (isExit || LeafText(node) is not { } text) continue;
            parts.Add(node.Projection ?? MdSourceMapping.Unknown(text));
        }

        return MdSourceMapping.Join(parts);
    }
}
