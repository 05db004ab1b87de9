/*
 * Turns the parser's Litho tree into an MdSyntaxNode tree whose ranges are offsets into the whole
 * raw text rather than into the body. Create first indexes link spans to their target spans, and
 * CreateWithTargets then walks the tree depth-first with an explicit stack. Each node is converted
 * only after all of its children, so Convert always receives finished child nodes. Convert shifts
 * body-relative spans by bodyStart and drops any range it cannot place inside rawLength; outside
 * CommonMark mode it also strips ranges from overlapping delimiter nodes. Every loop checks the
 * cancellation token and reports work to the optional context through Scan.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Velbenia.Compilation;

internal static class MdSyntaxFactory
{
    /// <summary>
    /// Reference definitions are skipped, so only link uses and inline links get an entry. A later
    /// link with the same raw span overwrites an earlier one. When links is null the lookup is
    /// empty, and Convert falls back to each link's own syntax.
    /// </summary>
    internal static MdSyntaxNode Create(
        IReadOnlyList<LithoBlock> blocks,
        int rawLength,
        int bodyStart,
        CancellationToken cancellationToken,
        IReadOnlyList<MdLink>? links = null,
        MdParseContext? context = null,
        string? rawText = null)
    {
        // The value is nullable, so a link whose target position is unknown maps to null instead
        // of being absent.
        var targets = new Dictionary<MdRawRange, MdRawRange?>();
        if (links is not null)
        {
            foreach (MdLink link in links)
            {
                cancellationToken.ThrowIfCancellationRequested();
                context?.Scan();
                if (link.Kind != MdLinkKind.ReferenceDefinition)
                {
                    targets[link.RawSpan] = link.TargetRawSpan;
                }
            }
        }

        return CreateWithTargets(blocks, rawLength, bodyStart, cancellationToken, targets, context, rawText);
    }

    internal static MdSyntaxNode CreateWithTargets(
        IReadOnlyList<LithoBlock> blocks,
        int rawLength,
        int bodyStart,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<MdRawRange, MdRawRange?> linkTargets,
        MdParseContext? context = null,
        string? rawText = null)
    {
        // The walk is iterative, so deep nesting grows this stack and not the call stack. Each
        // frame pairs one source node with the converted nodes of its finished children.
        var stack = new Stack<Frame>();
        // The root frame has no source node. Its children are the top-level blocks, and it becomes
        // the Document node.
        stack.Push(new Frame(null, blocks));
        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            context?.Scan();
            Frame frame = stack.Peek();
            // Index advances before the push, so when the child's frame is popped this frame
            // resumes with the next child.
            if (frame.Index < frame.SourceChildren.Count)
            {
                LithoNode child = frame.SourceChildren[frame.Index++];
                stack.Push(new Frame(child, Children(child, cancellationToken, context)));
                continue;
            }

            // All children are converted, so this node is built now in post-order. Emit runs once
            // per node, including the root.
            stack.Pop();
            context?.Emit();
            MdSyntaxNode node;
            if (frame.Source is null)
            {
                // The document range starts at 0, so it also covers any text before bodyStart.
                node = new MdSyntaxNode(
                    MdSyntaxKind.Document,
                    new MdRawRange(0, rawLength),
                    frame.Children);
            }
            else
            {
                node = Convert(
                    frame.Source,
                    frame.Children,
                    bodyStart,
                    rawLength,
                    linkTargets,
                    cancellationToken,
                    context,
                    rawText);
            }

            // The root frame is pushed first and therefore popped last, so the method returns here
            // once the root is built.
            if (stack.Count == 0)
            {
                return node;
            }

            // Nodes are appended in visit order, so each parent's children keep source order.
            stack.Peek().Children.Add(node);
        }

        throw new InvalidOperationException("Syntax root was not constructed.");
    }

    /// <summary>
    /// Node types without nested content yield an empty list and become leaves.
    /// </summary>
    private static IReadOnlyList<LithoNode> Children(
        LithoNode node,
        CancellationToken cancellationToken,
        MdParseContext? context)
    {
        return node switch
        {
            LithoParagraph paragraph => paragraph.Inlines,
            LithoHeading heading => heading.Inlines,
            LithoQuote quote => quote.Children,
            LithoList list => list.Items,
            LithoItem item => item.Children,
            LithoEmphasis emphasis => emphasis.Children,
            LithoStrike strike => strike.Children,
            LithoLink link => link.Label,
            LithoAdmonition admonition => admonition.Children,
            LithoDirective directive => directive.Children,
            LithoFootnoteDefinition footnote => footnote.Children,
            LithoTable table => TableChildren(table, cancellationToken, context),
            _ => Array.Empty<LithoNode>()
        };
    }

    /// <summary>
    /// Flattens all cells row by row into one inline sequence, so cell boundaries are not visible
    /// in the children. The cell layout is attached separately through TableCells in Convert.
    /// </summary>
    private static IReadOnlyList<LithoNode> TableChildren(
        LithoTable table,
        CancellationToken cancellationToken,
        MdParseContext? context)
    {
        var children = new List<LithoNode>();
        foreach (IReadOnlyList<IReadOnlyList<LithoInline>> row in table.Rows)
        {
            foreach (IReadOnlyList<LithoInline> cell in row)
            {
                foreach (LithoInline inline in cell)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    context?.Scan();
                    children.Add(inline);
                }
            }
        }

        return children;
    }

    /// <summary>
    /// Traversal state for one source node; Source is null only for the document root.
    /// </summary>
    private sealed class Frame
    {
        public Frame(LithoNode? source, IReadOnlyList<LithoNode> children)
        {
            Source = source;
            SourceChildren = children;
            Children = new List<MdSyntaxNode>();
        }

        internal LithoNode? Source { get; }

        internal IReadOnlyList<LithoNode> SourceChildren { get; }

        internal List<MdSyntaxNode> Children { get; }

        /// <summary>
        /// Position of the next source child to visit.
        /// </summary>
        internal int Index { get; set; }
    }

    /// <summary>
    /// Picks the syntax kind and payload from the concrete node type. The raw range goes through
    /// several adjustments before the switch, and the local Node helper captures that final value.
    /// </summary>
    private static MdSyntaxNode Convert(
        LithoNode node,
        List<MdSyntaxNode> children,
        int bodyStart,
        int rawLength,
        IReadOnlyDictionary<MdRawRange, MdRawRange?> links,
        CancellationToken cancellationToken,
        MdParseContext? context,
        string? rawText)
    {
        // Maps a body-relative span to a raw range. For example, start 3, length 4 and bodyStart
        // 10 give raw (13, 4); start 10, length 5, bodyStart 10 and rawLength 20 give null,
        // because 25 exceeds 20.
        MdRawRange? Range(SourceSpan? span)
        {
            if (!span.HasValue
                || span.Value.Start < 0
                || span.Value.Length < 0
                || (long)span.Value.Start + span.Value.Length + bodyStart > rawLength)
            {
                return null;
            }

            return new MdRawRange(checked(span.Value.Start + bodyStart), span.Value.Length);
        }

        // Raw-text nodes never get a range of their own.
        MdRawRange? raw = node is LithoRawText ? null : Range(node.Span);
        // Non-empty text uses the union of its projection's source segments instead of its own
        // span, and it has no range if there are none.
        if (node is LithoText textNode && textNode.Text.Length > 0)
        {
            IReadOnlyList<MdSourceSegment>? segments = textNode.Projection?.SourceSegments;
            if (segments is null || segments.Count == 0)
            {
                raw = null;
            }
            else
            {
                int start = int.MaxValue;
                int end = 0;
                foreach (MdSourceSegment segment in segments)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    context?.Scan();
                    // A single segment with no position, or of unknown kind, discards the whole
                    // text range rather than reporting a partial one.
                    if (segment.RawSpan is not { } segmentRaw || segment.Kind == MdSegmentKind.Unknown)
                    {
                        start = int.MaxValue;
                        break;
                    }

                    start = Math.Min(start, segmentRaw.Start);
                    end = Math.Max(end, segmentRaw.End);
                }

                // For example, segments [2,5) and [7,9) give start 2 and end 9, so Range(2, 7) is
                // shifted by bodyStart and bounds-checked.
                raw = start == int.MaxValue ? null : Range(new SourceSpan(start, end - start));
            }
        }

        // When a hard break's range starts at a line ending, the range is widened backwards over
        // the trailing spaces that produced it. The walk stops at bodyStart.
        if (node is LithoLineBreak breakNode && breakNode.Hard && raw is { } lineBreakRange
            && rawText is not null && lineBreakRange.Start < rawText.Length
            && (rawText[lineBreakRange.Start] == '\r' || rawText[lineBreakRange.Start] == '\n'))
        {
            int start = lineBreakRange.Start;
            while (start > bodyStart && rawText[start - 1] == ' ') { cancellationToken.ThrowIfCancellationRequested(); context?.Scan(); start--; }
            // The range is widened only for two or more spaces. For "ab  \n" the break sits at
            // index 4, start walks back to 2, and the new range begins at 2.
            if (lineBreakRange.Start - start >= 2)
                raw = new MdRawRange(start, lineBreakRange.End - start);
        }

        // Outside CommonMark, overlapping delimiter ranges among the children are cleaned up and
        // the node's own range may be dropped.
        if (context is { Options: { } options } && !options.IsCommonMark)
        {
            raw = CheckLegacyDelimiterRanges(node, raw, children, cancellationToken, context);
        }

        switch (node)
        {
            case LithoHeading heading:
                return new MdSyntaxNode(
                    MdSyntaxKind.Heading,
                    raw,
                    children,
                    headingLevel: heading.Level,
                    contentRawSpan: MdSyntaxDetails.RawContent(heading.RawContent, bodyStart),
                    content: MdSourceMapping.Shift(
                        MdInlineFacts.Text(heading.Inlines, cancellationToken, true), bodyStart));
            case LithoList list:
                return new MdSyntaxNode(
                    list.Ordered ? MdSyntaxKind.OrderedList : MdSyntaxKind.BulletList,
                    raw,
                    children,
                    orderedListStart: list.Ordered ? list.Start : null,
                    isTightList: list.Tight);
            case LithoItem item:
                return new MdSyntaxNode(
                    MdSyntaxKind.ListItem,
                    raw,
                    children,
                    taskChecked: item.Checked);
            case LithoCode code:
                return new MdSyntaxNode(
                    code.Fenced ? MdSyntaxKind.FencedCode : MdSyntaxKind.IndentedCode,
                    raw,
                    children,
                    text: code.Text,
                    codeInfo: code.Info,
                    contentRawSpan: Range(code.FenceSyntax?.Content),
                    content: code.FenceSyntax is null
                        ? MdSourceMapping.Unknown(code.Text)
                        : MdSourceMapping.Shift(code.FenceSyntax.Text, bodyStart));
            case LithoLink link:
                // The lookup result wins even when it is null. The link's own target syntax is
                // used only when the raw span has no entry.
                MdRawRange? linkTarget = raw is { } sourceRaw && links.TryGetValue(sourceRaw, out MdRawRange? target)
                    ? target
                    : Range(link.LinkSyntax?.Target);
                return new MdSyntaxNode(
                    link.Image ? MdSyntaxKind.Image : MdSyntaxKind.Link,
                    raw,
                    children,
                    target: link.Url,
                    targetRawSpan: linkTarget,
                    title: link.Title,
                    referenceLabel: link.LinkSyntax?.ReferenceLabel,
                    contentRawSpan: MdSyntaxDetails.LinkLabel(rawText, raw, reference: false, context),
                    content: MdSourceMapping.Shift(
                        MdInlineFacts.Text(link.Label, cancellationToken, true), bodyStart),
                    referenceLabelRawSpan: link.LinkSyntax?.Kind == MdLinkKind.ReferenceUse
                        ? MdSyntaxDetails.LinkLabel(rawText, raw, reference: true, context)
                        : null);
            case LithoAutolink autolink:
                // Unlike links, an autolink without a lookup entry gets no target range.
                MdRawRange? autoTarget = raw is { } autoRaw && links.TryGetValue(autoRaw, out MdRawRange? value)
                    ? value
                    : null;
                return new MdSyntaxNode(
                    MdSyntaxKind.Autolink,
                    raw,
                    children,
                    text: autolink.Text,
                    target: autolink.Href,
                    targetRawSpan: autoTarget);
            case LithoParagraph:
                return Node(MdSyntaxKind.Paragraph);
            case LithoQuote:
                return Node(MdSyntaxKind.BlockQuote);
            case LithoBreak:
                return Node(MdSyntaxKind.ThematicBreak);
            case LithoHtmlBlock html:
                return Node(MdSyntaxKind.HtmlBlock, text: html.Text);
            case LithoText text:
                return Node(MdSyntaxKind.Text, text: text.Text);
            case LithoEmphasis emphasis:
                return Node(emphasis.Level == 1 ? MdSyntaxKind.Emphasis : MdSyntaxKind.Strong);
            case LithoCodeSpan code:
                return Node(MdSyntaxKind.CodeSpan, text: code.Code);
            case LithoHtmlInline html:
                return Node(MdSyntaxKind.HtmlInline, text: html.Text);
            case LithoLineBreak line:
                return Node(line.Hard ? MdSyntaxKind.HardBreak : MdSyntaxKind.SoftBreak, text: "\n");
            case LithoTable table:
                return new MdSyntaxNode(
                    MdSyntaxKind.Table,
                    raw,
                    children,
                    tableCells: MdSyntaxDetails.TableCells(table, bodyStart, cancellationToken, context));
            case LithoStrike:
                return Node(MdSyntaxKind.Strikethrough);
            case LithoAdmonition admonition:
                return new MdSyntaxNode(
                    MdSyntaxKind.Admonition,
                    raw,
                    children,
                    directive: MdDirectiveSyntax.Parse(rawText, raw, admonition.Kind, context));
            case LithoDirective directive:
                return new MdSyntaxNode(
                    MdSyntaxKind.Directive,
                    raw,
                    children,
                    directive: MdDirectiveSyntax.Parse(rawText, raw, directive.Name, context));
            case LithoFootnoteDefinition definition:
                return new MdSyntaxNode(
                    MdSyntaxKind.FootnoteDefinition,
                    raw,
                    children,
                    referenceLabel: definition.Label,
                    referenceLabelRawSpan: Range(definition.LabelSpan),
                    footnoteNumber: definition.Number,
                    footnoteNormalizedLabel: definition.NormalizedLabel,
                    footnoteIsDuplicate: definition.IsDuplicate);
            case LithoFootnoteReference reference:
                return new MdSyntaxNode(
                    MdSyntaxKind.FootnoteReference,
                    raw,
                    children,
                    referenceLabel: reference.Label,
                    referenceLabelRawSpan: Range(reference.LabelSpan),
                    footnoteNumber: reference.Number,
                    footnoteOccurrence: reference.Occurrence,
                    footnoteNormalizedLabel: reference.NormalizedLabel);
            case LithoMath math:
                return Node(MdSyntaxKind.MathBlock, text: math.Content);
            case LithoMathInline math:
                return Node(MdSyntaxKind.MathInline, text: math.Content);
            default:
                return Node(MdSyntaxKind.Unknown);
        }

        // Uses raw after the text, line-break and legacy adjustments above.
        MdSyntaxNode Node(MdSyntaxKind kind, string? text = null) =>
            new(kind, raw, children, text: text);
    }

    /// <summary>
    /// Scans the converted children in order and removes raw ranges that would overlap or escape
    /// the parent. It returns the parent's range, possibly nulled.
    /// </summary>
    private static MdRawRange? CheckLegacyDelimiterRanges(
        LithoNode source,
        MdRawRange? raw,
        List<MdSyntaxNode> children,
        CancellationToken cancellationToken,
        MdParseContext context)
    {
        static bool IsDelimiter(MdSyntaxNode node) => node.Kind is
            MdSyntaxKind.Emphasis or MdSyntaxKind.Strong or MdSyntaxKind.Strikethrough;

        // Replaces the child with a copy without a range. The scan reports its child count as
        // extra work.
        void Forget(int index)
        {
            context.Scan(children[index].Children.Count);
            children[index] = children[index].WithoutRawSpan();
        }

        // Holds indices of earlier children that still have ranges. Entries are forgotten when
        // they are popped, which is why the peeked RawSpan is never null.
        var stack = new Stack<int>();
        for (int index = 0; index < children.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            context.Scan();
            if (children[index].RawSpan is not { } childSpan)
            {
                continue;
            }

            // A child outside its emphasis or strike parent costs the parent its range. Under any
            // other parent, only an escaping delimiter child loses its own range.
            if (raw is { } range && (childSpan.Start < range.Start || childSpan.End > range.End))
            {
                if (source is LithoEmphasis or LithoStrike)
                {
                    // With raw null, later children are no longer checked for containment.
                    raw = null;
                    if (source is LithoStrike && children[index].Kind == MdSyntaxKind.Strikethrough)
                    {
                        Forget(index);
                        continue;
                    }
                }
                else if (IsDelimiter(children[index]))
                {
                    Forget(index);
                    continue;
                }
            }

            bool interfering = false;
            // An earlier child overlaps the current one when the current child starts before the
            // earlier one ends. Overlapping delimiters are forgotten and popped, and a
            // non-delimiter stops the unwinding. For example, emphasis [0,5) followed by text
            // [3,8) forgets the emphasis and keeps the text.
            while (stack.Count > 0 && childSpan.Start < children[stack.Peek()].RawSpan!.Value.End)
            {
                cancellationToken.ThrowIfCancellationRequested();
                context.Scan();
                interfering = true;
                if (!IsDelimiter(children[stack.Peek()]))
                {
                    break;
                }

                Forget(stack.Pop());
            }

            // A delimiter that overlapped an earlier child loses its range. Every other child
            // stays as a candidate for later overlaps.
            if (interfering && IsDelimiter(children[index]))
            {
                Forget(index);
            }
            else
            {
                stack.Push(index);
            }
        }

        return raw;
    }
}
