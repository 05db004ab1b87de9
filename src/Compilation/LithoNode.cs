namespace Velbenia.Compilation;

/// <summary>
/// Every Litho node records its body-relative source span.
/// </summary>
internal abstract record LithoNode(SourceSpan Span);

internal abstract record LithoBlock(SourceSpan Span) : LithoNode(Span);

internal abstract record LithoInline(SourceSpan Span) : LithoNode(Span)
{
    /// <summary>
    /// The decoded text of a leaf with body-relative raw segments, or null when it has none.
    /// </summary>
    internal MdTextProjection? Projection { get; init; }

    /// <summary>
    /// Lazy pre-order walk that yields an entry and an exit event for every node. It descends into
    /// emphasis, strikethrough and link labels; image labels only when includeImageLabels is set.
    /// </summary>
    internal static IEnumerable<(LithoInline Node, bool IsExit)> Walk(
        IReadOnlyList<LithoInline> inlines, bool includeImageLabels, CancellationToken cancellationToken)
    {
        var stack = new Stack<(IReadOnlyList<LithoInline> Items, int Next, LithoInline? Owner)>();
        stack.Push((inlines, 0, null));
        while (stack.Count != 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (items, next, owner) = stack.Pop();
            if (next == items.Count)
            {
                if (owner is not null) yield return (owner, true);
                continue;
            }

            stack.Push((items, next + 1, owner));
            var node = items[next];
            yield return (node, false);
            var children = node switch
            {
                LithoEmphasis emphasis => emphasis.Children,
                LithoStrike strike => strike.Children,
                LithoLink link when !link.Image || includeImageLabels => link.Label,
                _ => null,
            };
            if (children is null) yield return (node, true);
            else stack.Push((children, 0, node));
        }
    }
}

/// <summary>
/// Plain decoded text. UnresolvedReference names the label of brackets that matched no definition.
/// </summary>
internal sealed record LithoText(string Text, SourceSpan Span) : LithoInline(Span)
{
    internal string? UnresolvedReference { get; init; }
}

/// <summary>
/// Block-phase text that the resolve phase has not turned into inlines yet; it carries no span of
/// its own, its line map locates every character.
/// </summary>
internal sealed record LithoRawText(string Text, LithoLineMap Map) : LithoInline(default(SourceSpan));
