/*
 * Finds Markdown text that looks like footnotes, generic attributes, definition lists or grid
 * tables, and reports each match as a candidate whose body-relative span is shifted by bodyStart.
 * The work happens in three phases. First, Scanner builds a sorted, merged exclusion list from the
 * opaque ranges and from code, math, HTML, autolink and link inlines. Second, it scans paragraph,
 * heading and table text, and the collected paragraph lines, checking each hit against that list
 * by binary search. Third, it checks the context's definitions for footnote-definition openers.
 * The exclusion list must be complete before the second phase starts. Every step charges
 * context.Scan, and each candidate charges context.Emit.
 */
namespace Velbenia.Compilation;

/// <summary>Collects unsupported syntax candidates while ignoring ranges that are preserved verbatim.</summary>
internal static class MdUnsupportedSyntax
{
    internal static void Collect(string body, int bodyStart, IReadOnlyList<LithoBlock> blocks,
        IReadOnlyList<MdRawRange> opaqueRanges, MdParseContext context,
        List<MdUnsupportedSyntaxCandidate> result)
    {
        // The finally sort runs even when the scanner throws, so any candidates already appended
        // to the caller's list stay ordered by raw start.
        try { new Scanner(body, bodyStart, context, result).Collect(blocks, opaqueRanges); }
        finally { result.Sort(static (left, right) => left.RawSpan.Start.CompareTo(right.RawSpan.Start)); }
    }

    private sealed class Scanner(string body, int bodyStart, MdParseContext context, List<MdUnsupportedSyntaxCandidate> result)
    {
        /// <summary>
        /// Body-relative ranges in which candidates are suppressed. After the merge loop they are
        /// sorted by Start and never overlap or touch, which Blocked relies on.
        /// </summary>
        private readonly List<MdRawRange> excluded = [];

        internal void Collect(IReadOnlyList<LithoBlock> blocks,
            IReadOnlyList<MdRawRange> opaqueRanges)
        {
            foreach (var range in opaqueRanges)
            {
                context.Scan(1);
                excluded.Add(range);
            }

            foreach (var group in Groups(blocks))
                foreach (var block in group)
                    foreach (var inlines in Inlines(block))
                        foreach (var (inline, exiting) in LithoInline.Walk(inlines, true, context.CancellationToken))
                        {
                            context.Scan(1);
                            // Only the entering visit of a node is handled, so each matching
                            // inline adds its span once.
                            if (!exiting && inline is LithoCodeSpan or LithoMathInline or LithoHtmlInline
                                or LithoAutolink or LithoLink)
                            {
                                if (inline is LithoLink link)
                                {
                                    // A reference-use link whose whole span is a footnote label
                                    // such as "[^n]" is not excluded. This leaves it visible to
                                    // ScanInline, which reports it when footnotes are disabled.
                                    if (link is { LinkSyntax.Kind: MdLinkKind.ReferenceUse }
                                        && FootnoteEnd(body, inline.Span.Start, inline.Span.End) == inline.Span.End)
                                        continue;

                                    context.Scan(inline.Span.Length);
                                    var label = MdInlineFacts.Text(link.Label, context.CancellationToken, true);
                                    // Start and end begin inverted (start at the span end, end at
                                    // the span start), so every label segment with a raw range
                                    // pulls them inward toward the label's extent.
                                    var start = inline.Span.End;
                                    var end = inline.Span.Start;
                                    foreach (var segment in label.SourceSegments)
                                    {
                                        context.Scan(1);
                                        if (segment.RawSpan is not { } range)
                                            continue;
                                        start = Math.Min(start, range.Start);
                                        end = Math.Max(end, range.End);
                                    }
                                    // When the label lies inside the link, only the parts before
                                    // and after it are excluded, so label text is still scanned.
                                    // For example, a link at [10,30) with label [11,16) excludes
                                    // [10,11) and [16,30). Otherwise the whole span is excluded
                                    // below.
                                    if (start <= end && start >= inline.Span.Start && end <= inline.Span.End)
                                    {
                                        excluded.Add(new MdRawRange(inline.Span.Start, start - inline.Span.Start));
                                        excluded.Add(new MdRawRange(end, inline.Span.End - end));
                                        continue;
                                    }
                                }
                                if (inline.Span.Length != 0)
                                    excluded.Add(new MdRawRange(inline.Span.Start, inline.Span.Length));
                            }
                        }

            // Charges an estimated 32 scan units per range for the sort.
            context.Scan(excluded.Count * 32L);
            excluded.Sort(static (left, right) => left.Start.CompareTo(right.Start));
            // In-place merge. A range that overlaps or touches the last kept one (previous End >=
            // current Start) extends it, so [0,5) and [5,8) become [0,8). The variable write
            // counts the ranges kept.
            var write = 0;
            for (var read = 0; read < excluded.Count; read++)
            {
                context.Scan(1);
                var current = excluded[read];
                if (write != 0 && excluded[write - 1].End >= current.Start)
                {
                    var previous = excluded[write - 1];
                    excluded[write - 1] = new MdRawRange(previous.Start, Math.Max(previous.End, current.End) - previous.Start);
                    continue;
                }
                excluded[write++] = current;
            }
            excluded.RemoveRange(write, excluded.Count - write);

            // Consecutive paragraphs in a group share one lines list, so definition-list and
            // grid-table checks can look across adjacent paragraphs. Any other block first flushes
            // the lines gathered so far and clears the list.
            foreach (var group in Groups(blocks))
            {
                var lines = new List<Line>();
                foreach (var block in group)
                {
                    context.Scan(1);
                    if (block is LithoParagraph { RawContent: { } raw })
                    {
                        ScanInline(raw);
                        AddLines(raw, lines);
                        continue;
                    }
                    ScanLines(lines);
                    lines.Clear();
                    if (block is LithoHeading { RawContent: { } heading })
                        ScanInline(heading);
                    else if (block is LithoTable table)
                    {
                        // Table text is taken straight from the body with a contiguous map, so
                        // local index i maps to table.Span.Start + i.
                        var source = body.Substring(table.Span.Start, table.Span.Length);
                        context.Scan(source.Length);
                        ScanInline(new LithoRawText(source, LithoLineMap.Contiguous(table.Span.Start, source.Length)));
                    }
                }
                ScanLines(lines);
            }

            // A definition is reported only when, after leading tabs and spaces, it starts with a
            // footnote label followed directly by ':' in the body, as in "[^a]:". The end >=
            // body.Length test keeps the ':' check in range.
            foreach (var definition in context.Definitions)
            {
                context.Scan(1);
                var cursor = definition.RawSpan.Start;
                while (cursor < definition.RawSpan.End && body[cursor] is '\t' or ' ')
                {
                    context.Scan(1);
                    cursor++;
                }
                var end = FootnoteEnd(body, cursor, definition.RawSpan.End);
                if (end <= cursor || end >= body.Length || body[end] != ':')
                    continue;
                Add(MdUnsupportedSyntaxKind.Footnote, "footnoteDefinition", cursor, end - cursor);
            }
        }

        /// <summary>
        /// Depth-first over a stack, it yields the top-level list, then the children of quotes,
        /// admonitions, directives and footnote definitions, and each list item's children as a
        /// separate group. Groups therefore come out of source order, which the final sort makes
        /// harmless.
        /// </summary>
        private IEnumerable<IReadOnlyList<LithoBlock>> Groups(IReadOnlyList<LithoBlock> blocks)
        {
            var pending = new Stack<IReadOnlyList<LithoBlock>>();
            pending.Push(blocks);
            while (pending.Count != 0)
            {
                context.Scan(1);
                var group = pending.Pop();
                yield return group;
                foreach (var block in group)
                {
                    context.Scan(1);
                    if (block is LithoQuote quote) pending.Push(quote.Children);
                    else if (block is LithoAdmonition admonition) pending.Push(admonition.Children);
                    else if (block is LithoDirective directive) pending.Push(directive.Children);
                    else if (block is LithoFootnoteDefinition footnote) pending.Push(footnote.Children);
                    else if (block is LithoList list) foreach (var item in list.Items)
                    {
                        context.Scan(1);
                        pending.Push(item.Children);
                    }
                }
            }
        }

        /// <summary>
        /// Yields the inline lists of paragraphs and headings and of every table cell. Other blocks
        /// yield nothing.
        /// </summary>
        private static IEnumerable<IReadOnlyList<LithoInline>> Inlines(LithoBlock block)
        {
            if (block is LithoParagraph paragraph) yield return paragraph.Inlines;
            else if (block is LithoHeading heading) yield return heading.Inlines;
            else if (block is LithoTable table)
                foreach (var row in table.Rows)
                    foreach (var cell in row)
                        yield return cell;
        }

        /// <summary>
        /// Looks for an unescaped '{', or an unescaped '[' when footnotes are disabled. Local
        /// offsets are mapped to body offsets before the exclusion check. A "[^x]" at the start of
        /// a line and followed by ':' is a footnoteDefinition; anywhere else it is a
        /// footnoteReference.
        /// </summary>
        private void ScanInline(LithoRawText content)
        {
            var text = content.Text;
            var paragraphStart = 0;
            for (var index = 0; index < text.Length; index++)
            {
                context.Scan(1);
                if (text[index] is '\n' or '\r')
                    paragraphStart = index + 1;
                if (text[index] is not ('[' or '{') || Escaped(text, index)
                    || text[index] == '[' && context.Options.HasFootnotes)
                    continue;
                var end = text[index] == '[' ? FootnoteEnd(text, index, text.Length) : AttributeEnd(text, index);
                if (end <= index)
                    continue;
                var start = content.Map.Global(index);
                var finish = content.Map.GlobalEnd(end);
                if (!Blocked(start, finish))
                    Add(text[index] == '[' ? MdUnsupportedSyntaxKind.Footnote : MdUnsupportedSyntaxKind.Attribute,
                        text[index] == '{' ? "genericAttribute" :
                        index == paragraphStart && end < text.Length && text[end] == ':' ? "footnoteDefinition" :
                        "footnoteReference",
                        start, finish - start);
                // Jumps past the match, because the loop's increment lands on end.
                index = end - 1;
            }
        }

        /// <summary>
        /// Returns the index just past ']' for "[^label]" within limit, or -1. The label must be
        /// non-empty, free of '[', backslash and whitespace, and about 1000 characters at most. For
        /// example, "[^ab]" at 0 returns 5, and "[^]" returns -1.
        /// </summary>
        private int FootnoteEnd(string text, int start, int limit)
        {
            if (start + 3 >= limit || text[start] != '[' || text[start + 1] != '^') return -1;
            for (var index = start + 2; index < limit && index - start <= 1001; index++)
            {
                context.Scan(1);
                var ch = text[index];
                if (ch == ']')
                    return index > start + 2 ? index + 1 : -1;
                if (ch is '[' or '\\' || char.IsWhiteSpace(ch))
                    break;
            }
            return -1;
        }

        /// <summary>
        /// Matches "{#x…}" or "{.x…}": a '#' or '.', an ASCII letter or digit, then allowed
        /// characters up to '}' within 200 characters. For example, "{.note}" at 0 returns 7, and
        /// "{ .a}" returns -1.
        /// </summary>
        private int AttributeEnd(string text, int start)
        {
            if (start + 3 >= text.Length || text[start + 1] is not ('#' or '.') || !AsciiAlphaNumeric(text[start + 2]))
                return -1;
            for (var index = start + 3; index < text.Length && index - start <= 200; index++)
            {
                context.Scan(1);
                var ch = text[index];
                if (ch == '}')
                    return index + 1;
                if (!AsciiAlphaNumeric(ch) && ch is not (' ' or '\t' or '\'' or '"' or '_' or '-' or ':' or '=' or '.' or '#'))
                    break;
            }
            return -1;
        }

        private static bool AsciiAlphaNumeric(char ch) =>
            ch is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9');

        /// <summary>
        /// Counts the backslashes directly before index; an odd count escapes the character. So
        /// "\[" is escaped and "\\[" is not.
        /// </summary>
        private bool Escaped(string text, int index)
        {
            var slashes = 0;
            while (index > 0 && text[--index] == '\\')
            {
                context.Scan(1);
                slashes++;
            }
            return slashes % 2 == 1;
        }

        /// <summary>
        /// Half-open overlap test. The binary search finds the first excluded range whose End is
        /// greater than start, and the query is blocked if that range starts before end. For
        /// example, with [4,9) excluded, the query [8,9) is blocked and [9,10) is not.
        /// </summary>
        private bool Blocked(int start, int end)
        {
            var low = 0;
            var high = excluded.Count;
            while (low < high)
            {
                context.Scan(1);
                var mid = low + (high - low) / 2;
                if (excluded[mid].End <= start) low = mid + 1;
                else high = mid;
            }
            return low < excluded.Count && excluded[low].Start < end;
        }

        private void Add(MdUnsupportedSyntaxKind kind, string reason, int start, int length)
        {
            context.Emit(1);
            // The checked addition throws on overflow rather than wrapping to a wrong absolute
            // offset.
            result.Add(new MdUnsupportedSyntaxCandidate(kind, reason, new MdRawRange(checked(bodyStart + start), length)));
        }

        /// <summary>
        /// Splits text at \n, \r or \r\n. Number counts the body line breaks between the previous
        /// line's raw end and this line's raw start, with \r\n counted once. The first line in the
        /// list is 0, and a line that follows after one blank line gets the previous number plus 2.
        /// </summary>
        private void AddLines(LithoRawText content, List<Line> lines)
        {
            for (var start = 0; start < content.Text.Length;)
            {
                var end = start;
                while (end < content.Text.Length && content.Text[end] is not ('\n' or '\r'))
                {
                    context.Scan(1);
                    end++;
                }
                var number = 0;
                if (lines.Count != 0)
                {
                    var last = lines[^1];
                    number = last.Number;
                    for (var raw = last.RawEnd; raw < content.Map.Global(start); raw++)
                    {
                        context.Scan(1);
                        if (body[raw] is '\r' || body[raw] == '\n' && (raw == 0 || body[raw - 1] != '\r'))
                            number++;
                    }
                }
                lines.Add(new Line(content, start, end, number));
                start = end + 1;
                if (start < content.Text.Length && content.Text[end] == '\r' && content.Text[start] == '\n')
                    start++;
            }
        }

        /// <summary>
        /// Each line is trimmed of trailing tabs and spaces. It is skipped when empty, indented
        /// four or more columns, or when its first character is excluded.
        /// </summary>
        private void ScanLines(List<Line> lines)
        {
            for (var index = 0; index < lines.Count; index++)
            {
                context.Scan(1);
                var line = lines[index];
                var text = line.Content.Text;
                var start = line.Start;
                var end = line.End;
                while (end > start && text[end - 1] is '\t' or ' ')
                {
                    context.Scan(1);
                    end--;
                }
                if (start == end || line.IndentColumns >= 4 || Blocked(line.RawStart, line.RawStart + 1))
                    continue;

                // A definition-list marker is ':' plus a tab or space and a non-blank value. The
                // preceding collected line must be non-empty, must not start with ':', and must be
                // at most two source lines above, which allows one blank line between them.
                if (index > 0 && text[start] == ':' && start + 2 < end && text[start + 1] is '\t' or ' ')
                {
                    var previous = lines[index - 1];
                    var value = start + 2;
                    while (value < end && text[value] is '\t' or ' ')
                    {
                        context.Scan(1);
                        value++;
                    }
                    if (value < end && line.Number - previous.Number <= 2
                        && previous.Start < previous.End && previous.Content.Text[previous.Start] != ':')
                        Add(MdUnsupportedSyntaxKind.DefinitionList, "definitionListMarker", line.RawStart, 1);
                }

                // A border line is reported only if another line within four list positions and
                // four source lines is also a border, or begins and ends with '|'. The first such
                // partner found reports the trimmed border line, and the search stops.
                if (!GridBorder(line, end))
                    continue;
                for (var other = Math.Max(0, index - 4); other < Math.Min(lines.Count, index + 5); other++)
                {
                    context.Scan(1);
                    if (other == index)
                        continue;
                    var next = lines[other];
                    if (Math.Abs(next.Number - line.Number) > 4)
                        continue;
                    var finish = next.End;
                    while (finish > next.Start && next.Content.Text[finish - 1] is '\t' or ' ')
                    {
                        context.Scan(1);
                        finish--;
                    }
                    if (finish <= next.Start || next.IndentColumns >= 4
                        || Blocked(next.RawStart, next.RawStart + 1))
                        continue;
                    if (!GridBorder(next, finish)
                        && (next.Content.Text[next.Start] != '|' || next.Content.Text[finish - 1] != '|'))
                        continue;
                    Add(MdUnsupportedSyntaxKind.GridTable, "gridTableBorder", line.RawStart,
                        line.Content.Map.GlobalEnd(end) - line.RawStart);
                    break;
                }
            }
        }

        /// <summary>
        /// The line must have at least 3 characters, start and end with '+', and contain only
        /// whitespace, ':', '|', '+', '-' or '='. It also needs two or more '+' and at least one
        /// '-' or '='. So "+-+" passes and "+ +" fails.
        /// </summary>
        private bool GridBorder(Line line, int end)
        {
            var text = line.Content.Text;
            if (end - line.Start < 3 || text[line.Start] != '+' || text[end - 1] != '+')
                return false;
            var pluses = 0;
            var hasRule = false;
            for (var index = line.Start; index < end; index++)
            {
                context.Scan(1);
                switch (text[index])
                {
                    case '\t' or ' ' or ':' or '|':
                        continue;
                    case '+':
                        pluses++;
                        continue;
                    case '-' or '=':
                        hasRule = true;
                        continue;
                    default:
                        return false;
                }
            }
            return pluses >= 2 && hasRule;
        }

        /// <summary>
        /// Start and End are local indices into Content.Text, and RawStart and RawEnd map them to
        /// body offsets.
        /// </summary>
        private readonly record struct Line(LithoRawText Content, int Start, int End, int Number)
        {
            internal int RawStart => Content.Map.Global(Start);
            internal int RawEnd => Content.Map.GlobalEnd(End);

            internal int IndentColumns
            {
                get
                {
                    // Indent data applies only when Start is exactly one of the map's paragraph
                    // starts. A line inside a paragraph, or a map without indent data, yields 0.
                    var paragraph = Array.BinarySearch(Content.Map.LocalStarts, Start);
                    var values = Content.Map.ParagraphIndentColumns;
                    return paragraph < 0 || values is null ? 0 : values[paragraph];
                }
            }
        }
    }
}
