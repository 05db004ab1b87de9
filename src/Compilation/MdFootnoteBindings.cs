/*
 * Tracks footnote labels while parsing, then gathers the footnote definitions and references from
 * a finished parse, with their spans shifted into raw-source offsets. Define and Reference share
 * one MdFootnoteState, and a reference resolves only if Define ran for its normalized label before
 * it, because the Defined flag is read when the reference is seen. Numbers go to labels in the
 * order of their first resolved reference, not in definition order. FromAnalysis walks the block
 * tree depth-first in document order and collects facts from definition blocks and from paragraph,
 * heading and table-cell inlines.
 */
namespace Velbenia.Compilation;

/// <summary>
/// One binding per normalized label; Number stays null until the first reference that finds the
/// label already defined.
/// </summary>
internal sealed class MdFootnoteBinding
{
    internal bool Defined { get; set; }

    internal int? Number { get; set; }

    internal int Occurrences { get; set; }
}

internal sealed class MdFootnoteState
{
    /// <summary>
    /// Ordinal comparison, so labels match only when their normalized forms are identical.
    /// </summary>
    readonly Dictionary<string, MdFootnoteBinding> bindings = new(StringComparer.Ordinal);
    /// <summary>
    /// Last footnote number handed out; it is incremented before use, so numbering starts at 1.
    /// </summary>
    int numbers;

    internal List<MdDiagnostic> Diagnostics { get; } = [];

    /// <summary>
    /// Creates the binding if the label is new and flags a repeat definition; the same binding
    /// object is returned either way, so the first definition's number is kept.
    /// </summary>
    internal (MdFootnoteBinding Binding, bool Duplicate) Define(
        string normalized,
        SourceSpan labelSpan,
        MdParseContext context)
    {
        if (!bindings.TryGetValue(normalized, out MdFootnoteBinding? binding))
        {
            bindings.Add(normalized, binding = new());
        }

        var duplicate = binding.Defined;
        binding.Defined = true;
        if (duplicate)
        {
            context.Emit(1);
            Diagnostics.Add(new(
                "LMD030",
                MdDiagnosticSeverity.Warning,
                "A footnote label is defined more than once; references use the first definition.",
                new MdRawRange(labelSpan.Start, labelSpan.Length),
                "footnote",
                "duplicateFootnote"));
        }

        return (binding, duplicate);
    }

    internal LithoFootnoteReference Reference(
        string label,
        string normalized,
        SourceSpan labelSpan,
        SourceSpan span,
        MdParseContext context)
    {
        // A reference seen before any definition still creates an undefined binding; a later
        // Define marks it defined, but this reference stays unresolved.
        if (!bindings.TryGetValue(normalized, out MdFootnoteBinding? binding))
        {
            bindings.Add(normalized, binding = new());
        }

        int? number;
        if (!binding.Defined)
        {
            context.Emit(1);
            Diagnostics.Add(new(
                "LMD031",
                MdDiagnosticSeverity.Warning,
                "A footnote reference has no definition.",
                new MdRawRange(labelSpan.Start, labelSpan.Length),
                "footnote",
                "unresolvedFootnote"));
            number = null;
        }
        else
        {
            // Example: the first resolved reference to "a" gets 1, a later one to "b" gets 2, and
            // another reference to "a" reuses 1.
            number = binding.Number ?? (binding.Number = ++numbers);
        }

        // One-based count of every reference to this label, unresolved ones included.
        int occurrence = ++binding.Occurrences;

        return new(
            label,
            normalized,
            number,
            occurrence,
            labelSpan,
            span);
    }
}

/// <summary>
/// Read-only view of a definition node whose spans are moved by the body offset into raw-source
/// coordinates.
/// </summary>
internal sealed class MdFootnoteDefinitionFacts
{
    private readonly LithoFootnoteDefinition node;

    public MdFootnoteDefinitionFacts(LithoFootnoteDefinition node, int offset)
    {
        this.node = node;
        // checked makes an overflowing start offset throw OverflowException rather than wrap to a
        // negative position.
        RawSpan = new(checked(node.Span.Start + offset), node.Span.Length);
        LabelRawSpan = new(
            checked(node.LabelSpan.Start + offset),
            node.LabelSpan.Length);
        ContentRawSpans = Content(node, offset);
    }

    internal string Label => node.Label;

    internal string NormalizedLabel => node.NormalizedLabel;

    internal int? Number => node.Number;

    internal bool IsDuplicate => node.IsDuplicate;

    internal MdRawRange RawSpan { get; }

    internal MdRawRange LabelRawSpan { get; }

    internal IReadOnlyList<MdRawRange> ContentRawSpans { get; }

    /// <summary>
    /// One range per direct child block only; nested descendants get no range of their own.
    /// </summary>
    private static IReadOnlyList<MdRawRange> Content(
        LithoFootnoteDefinition node,
        int offset)
    {
        var spans = new MdRawRange[node.Children.Count];
        for (var index = 0; index < spans.Length; index++)
        {
            spans[index] = new(
                checked(node.Children[index].Span.Start + offset),
                node.Children[index].Span.Length);
        }

        return MdFreeze.Owned(spans);
    }
}

/// <summary>
/// Read-only view of a reference node, with spans shifted by the body offset like the definition
/// facts.
/// </summary>
internal sealed class MdFootnoteReferenceFacts
{
    private readonly LithoFootnoteReference node;

    public MdFootnoteReferenceFacts(LithoFootnoteReference node, int offset)
    {
        this.node = node;
        RawSpan = new(checked(node.Span.Start + offset), node.Span.Length);
        LabelRawSpan = new(
            checked(node.LabelSpan.Start + offset),
            node.LabelSpan.Length);
    }

    internal string Label => node.Label;

    internal string NormalizedLabel => node.NormalizedLabel;

    internal int? Number => node.Number;

    internal int Occurrence => node.Occurrence;

    /// <summary>
    /// A reference counts as resolved exactly when a number was assigned, which only happens if its
    /// label was defined first.
    /// </summary>
    internal bool IsResolved => node.Number is not null;

    internal MdRawRange RawSpan { get; }

    internal MdRawRange LabelRawSpan { get; }
}

internal sealed class MdFootnoteDocument
{
    public MdFootnoteDocument(
        MdAnalysisResult analysis,
        IReadOnlyList<MdFootnoteDefinitionFacts> definitions,
        IReadOnlyList<MdFootnoteReferenceFacts> references)
    {
        Analysis = analysis;
        Definitions = MdFreeze.Copy(definitions);
        References = MdFreeze.Copy(references);
    }

    internal MdAnalysisResult Analysis { get; }

    internal IReadOnlyList<MdFootnoteDefinitionFacts> Definitions { get; }

    internal IReadOnlyList<MdFootnoteReferenceFacts> References { get; }
}

internal static class MdFootnotes
{
    internal static bool TryMarker(
        string text,
        int start,
        MdParseContext context,
        out string label,
        out int end)
    {
        label = string.Empty;
        end = start;
        // At least four characters must remain from start, enough for "[^x]"; with "[^a]" at start
        // 0, 3 >= 4 is false and scanning goes on.
        if (start + 3 >= text.Length ||
            text[start] != '[' ||
            text[start + 1] != '^')
        {
            return false;
        }

        // The closing bracket must fall within 1001 characters of start, so a label has at most
        // 999 characters.
        for (var index = start + 2;
             index < text.Length && index - start <= 1001;
             index++)
        {
            context.Scan(1);
            var current = text[index];
            // A line break or a nested opening bracket ends the attempt: labels span one line and
            // cannot contain '['.
            if (current is '\n' or '\r' or '[')
            {
                return false;
            }

            // A backslash skips the next character so "\]" does not close the label; the backslash
            // stays in the label text. Before a line break it is not an escape, and the next pass
            // rejects the break.
            if (current == '\\' && index + 1 < text.Length &&
                text[index + 1] is not ('\n' or '\r'))
            {
                index++;
                continue;
            }

            if (current == ']')
            {
                label = text[(start + 2)..index];
                // A blank or whitespace-only label is not a marker.
                if (label.Trim().Length == 0)
                {
                    return false;
                }

                // end points just past the closing bracket.
                end = index + 1;
                return true;
            }
        }

        // Reached when the text ends or the length limit is hit before a closing bracket.
        return false;
    }

    /// <summary>
    /// Parses with all facts and block output enabled, then extracts footnote facts from that
    /// result.
    /// </summary>
    internal static MdFootnoteDocument Analyze(
        string raw,
        string scopeId,
        string sourceId,
        string sourceVersion,
        MdOptions options,
        CancellationToken cancellationToken)
        => FromAnalysis(
            MdParser.AnalyzeWithBlocks(
                raw,
                MdAnalysisParts.AllFacts,
                scopeId,
                sourceId,
                sourceVersion,
                options,
                cancellationToken),
            cancellationToken);

    internal static MdFootnoteDocument FromAnalysis(
        MdAnalysisResult analysis,
        CancellationToken cancellationToken)
    {
        // Without a block tree there is nothing to walk, so both lists are empty.
        if (analysis.Blocks is null)
        {
            return new(
                analysis,
                MdFreeze.Empty<MdFootnoteDefinitionFacts>(),
                MdFreeze.Empty<MdFootnoteReferenceFacts>());
        }

        var definitions = new List<MdFootnoteDefinitionFacts>();
        var references = new List<MdFootnoteReferenceFacts>();
        // Block spans are relative to the body; adding the body start maps them to raw text, e.g.
        // body at 40 and a node at 5 gives 45.
        int offset = analysis.BodySpan?.Start ?? 0;
        var stack = new Stack<LithoBlock>();
        // Pushing in reverse makes pops come out in document order.
        for (var index = analysis.Blocks.Count - 1; index >= 0; index--)
        {
            stack.Push(analysis.Blocks[index]);
        }

        while (stack.Count != 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            LithoBlock block = stack.Pop();
            // Container kinds whose child blocks are visited; lists are handled separately through
            // their items.
            IReadOnlyList<LithoBlock>? children = block switch
            {
                LithoFootnoteDefinition node => node.Children,
                LithoQuote node => node.Children,
                LithoDirective node => node.Children,
                LithoAdmonition node => node.Children,
                _ => null
            };
            if (block is LithoFootnoteDefinition definition)
            {
                definitions.Add(new MdFootnoteDefinitionFacts(
                    definition,
                    offset));
            }

            // List items are not blocks themselves; only their children are pushed, last item
            // first, to keep document order.
            if (block is LithoList list)
            {
                for (var itemIndex = list.Items.Count - 1; itemIndex >= 0; itemIndex--)
                {
                    for (var childIndex = list.Items[itemIndex].Children.Count - 1;
                         childIndex >= 0;
                         childIndex--)
                    {
                        stack.Push(list.Items[itemIndex].Children[childIndex]);
                    }
                }
            }

            if (children is not null)
            {
                for (var childIndex = children.Count - 1; childIndex >= 0; childIndex--)
                {
                    stack.Push(children[childIndex]);
                }
            }

            // Only paragraphs, headings and table cells are scanned for inline references; other
            // blocks contribute none.
            switch (block)
            {
                case LithoParagraph paragraph:
                    Collect(paragraph.Inlines);
                    break;
                case LithoHeading heading:
                    Collect(heading.Inlines);
                    break;
                case LithoTable table:
                    foreach (IReadOnlyList<IReadOnlyList<LithoInline>> row in table.Rows)
                    {
                        foreach (IReadOnlyList<LithoInline> cell in row)
                        {
                            Collect(cell);
                        }
                    }
                    break;
            }
        }

        // References are ordered by raw start; definitions keep traversal order.
        references.Sort((left, right) => left.RawSpan.Start.CompareTo(right.RawSpan.Start));
        return new(analysis, definitions, references);

        void Collect(IReadOnlyList<LithoInline> inlines)
        {
            // Walk reports each inline on entry and exit; counting only entries adds each
            // reference once.
            foreach ((LithoInline inline, bool isExit) in LithoInline.Walk(
                         inlines,
                         true,
                         cancellationToken))
            {
                if (!isExit && inline is LithoFootnoteReference reference)
                {
                    references.Add(new MdFootnoteReferenceFacts(reference, offset));
                }
            }
        }
    }
}
