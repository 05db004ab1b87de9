/*
 * Splits a Markdown body into a block tree in one pass over its lines. Each line runs through
 * three steps: it first continues the matching open blocks, then opens any new blocks it starts,
 * and finally hands its remaining text to a leaf, a lazy paragraph line or a new paragraph. The
 * stack of open blocks and the line cursor (index, column and partial tab) are shared by every
 * helper. A block gets its Litho record only in Close, which runs when the block is popped, and
 * parents collect their children's records. Reference definitions are taken when paragraphs close
 * or turn into setext headings, and context is charged through Scan, Nest and Emit.
 */
using System.Globalization;
using System.Text;

namespace Velbenia.Compilation;

/// <summary>
/// Block phase: body lines into Litho blocks, with paragraph, heading and table-cell text left as
/// LithoRawText, and reference definitions registered in the context.
/// </summary>
/// <remarks>
/// Every span is body-relative. A block starts at its first character after container prefixes
/// and indentation (the marker of a heading, fence, quote, list item or container) and ends at
/// the end of its last line, before the line ending; containers end with their last child. A
/// paragraph's span runs from its first text character (after any reference definitions and a
/// task marker) to the end of its last line, trailing spaces included.
/// </remarks>
internal static class MdBlockParser
{
    /// <summary>
    /// Compared with the ordinal comparer, so the match is case-sensitive: "Note" becomes a
    /// LithoDirective, not a LithoAdmonition.
    /// </summary>
    private static readonly HashSet<string> AdmonitionKinds = new(StringComparer.Ordinal)
    {
        "note", "tip", "info", "warning", "danger", "caution", "important",
    };

    /// <summary>
    /// A fresh Parser per call, so no state carries over between bodies. A null footnotes turns off
    /// footnote definitions, and a null reuse turns off paragraph replay.
    /// </summary>
    internal static IReadOnlyList<LithoBlock> Parse(string body, MdParseContext context, MdFootnoteState? footnotes, MdParagraphReuse? reuse)
        => new Parser(body, context, footnotes, reuse).Run();

    /// <summary>
    /// Document is only the root. Reused marks a top-level node whose Result came whole from
    /// MdParagraphReuse and which has no lines. Kind can change after opening: a paragraph becomes
    /// a Heading on a setext underline.
    /// </summary>
    private enum Kind { Document, Quote, List, Item, Container, Footnote, Paragraph, Heading, Fence, Indented, Html, Math, Table, Break, Reused }

    /// <summary>
    /// One line of a leaf: body content from Start to End, the indent columns stripped before it,
    /// Spaces columns left over from a tab split by a container prefix (the tab is at Start - 1),
    /// and Next, the start of the following line.
    /// </summary>
    private readonly record struct Line(int Start, int End, int Indent, int Spaces, int Next);

    /// <summary>
    /// Mutable while open: End and EndLine grow as lines arrive, and Close extends them to the last
    /// child. Result stays null until Close sets it, and a parent converts its children's Results,
    /// so every child must be closed first.
    /// </summary>
    private sealed class Node(Kind kind, Node? parent, int start, int line)
    {
        internal Kind Kind = kind;
        internal readonly Node? Parent = parent;
        internal readonly List<Node> Children = [];
        internal readonly List<Line> Lines = [];
        internal int Start = start;
        internal readonly int StartLine = line;
        internal int End;
        internal int EndLine = line;
        internal LithoNode? Result;
        // Lists and items: type, marker, start number and the columns that continue an item.
        internal bool Ordered;
        /// <summary>
        /// For items, Indent is the number of columns a later line needs to continue the item. For
        /// fences and math it is the opening indent, which is stripped from content lines up to
        /// that amount.
        /// </summary>
        internal char Marker;
        internal int Number;
        internal int Indent;
        /// <summary>
        /// Null unless TaskMarker finds "[ ]", "[x]" or "[X]"; true for a checked task.
        /// </summary>
        internal bool? Checked;
        // Fences, math and ::: containers: the opening run length, info range and closing run.
        internal int FenceLength;
        internal int InfoStart;
        internal int InfoEnd;
        internal int ContentStart;
        internal SourceSpan? Closing;
        internal string Name = "";
        internal int Level;
        /// <summary>
        /// HtmlStart's kind number. Kinds 1 to 5 end at a line that HtmlEnds accepts, while kinds 6
        /// and 7 end at a blank line.
        /// </summary>
        internal int HtmlKind;
        /// <summary>
        /// The header row's cell count; every row of the table is padded or cut to this many cells.
        /// </summary>
        internal int Columns;
        internal LithoFootnoteDefinition? Footnote;
        // Context totals read just before a paragraph was opened, for MdParagraphReuse.CaptureRaw.
        internal long ScanBefore;
        internal int OutputBefore;
    }

    private sealed class Parser(string body, MdParseContext context, MdFootnoteState? footnotes, MdParagraphReuse? reuse)
    {
        /// <summary>
        /// Tables, task markers, $$ math and ::: containers are recognized only outside CommonMark
        /// mode.
        /// </summary>
        private readonly bool extended = !context.Options.IsCommonMark;
        /// <summary>
        /// Index 0 is always the document. Each entry is the last child of the entry before it, so
        /// Close always pops the innermost block.
        /// </summary>
        private readonly List<Node> open = [];
        /// <summary>
        /// lineEnd excludes the line ending and lineNext is the index just past it. lineNumber
        /// counts from zero.
        /// </summary>
        private int lineStart;
        private int lineEnd;
        private int lineNext;
        private int lineNumber;
        // The cursor: an index, its column (tabs stop every four columns) and whether the tab at
        // the index is already partly consumed.
        private int pos;
        private int col;
        private bool partial;
        /// <summary>
        /// Set by FindNonSpace: the index of the first non-space character from the cursor, its
        /// distance in columns, and whether only spaces remain.
        /// </summary>
        private int nonSpace;
        private int indent;
        private bool blank;
        /// <summary>
        /// matched is the index in open of the deepest block this line continues. unmatchedClosed
        /// records that the blocks past it were already closed for this line.
        /// </summary>
        private int matched;
        private bool unmatchedClosed;
        /// <summary>
        /// Count of open containers (quotes, items, ::: containers and footnotes), passed to
        /// context.Nest on each open.
        /// </summary>
        private int depth;

        internal IReadOnlyList<LithoBlock> Run()
        {
            // The loop stops when lineStart reaches the body's end, so an empty body yields no
            // blocks and a trailing line ending adds no empty line.
            var document = new Node(Kind.Document, null, 0, 0);
            open.Add(document);
            while (lineStart < body.Length)
            {
                ReadLine();
                var replayed = ProcessLine();
                // A line is charged after it is processed, so a paragraph closed by it does not
                // count it. Replayed lines were charged by MdParagraphReuse.TryParse.
                if (replayed == 0) context.Scan(Math.Max(1, lineNext - lineStart));
                // A replayed paragraph covers lineCount lines. This loop skips lineCount - 1 of
                // them and the advance below skips the last, so for 3 lines it runs twice and then
                // advances once.
                for (var skipped = 1; skipped < replayed && lineNext < body.Length; skipped++)
                {
                    lineStart = lineNext;
                    lineNumber++;
                    ReadLine();
                }
                lineStart = lineNext;
                lineNumber++;
            }
            while (open.Count > 1) Close();
            // Paragraphs made only of definitions were removed from their parent, so every
            // remaining child has a Result.
            return document.Children.ConvertAll(child => (LithoBlock)child.Result!);
        }

        private void ReadLine()
        {
            // Accepts LF, CR or CRLF. For "a\r\nb" the first line has lineEnd 1 and lineNext 3. A
            // last line without an ending gets lineNext == lineEnd == body.Length.
            var end = body.AsSpan(lineStart).IndexOfAny('\n', '\r');
            lineEnd = end < 0 ? body.Length : lineStart + end;
            lineNext = lineEnd == body.Length ? lineEnd
                : body[lineEnd] == '\r' && lineEnd + 1 < body.Length && body[lineEnd + 1] == '\n' ? lineEnd + 2 : lineEnd + 1;
        }

        /// <summary>Processes one line; returns the number of lines a replayed paragraph covers, else 0.</summary>
        private int ProcessLine()
        {
            // The cursor and the per-line flags start fresh because every line is matched against
            // the open blocks from the document down.
            pos = lineStart;
            col = 0;
            partial = false;
            unmatchedClosed = false;
            matched = 0;
            Node? closer = null;
            var closerRun = default(SourceSpan);

            // 1. Which open blocks does the line continue?
            for (var index = 1; index < open.Count; index++)
            {
                var node = open[index];
                FindNonSpace();
                var continues = true;
                switch (node.Kind)
                {
                    case Kind.Quote:
                        // Continuing a quote needs '>' with less than four columns of indent. One
                        // optional following space or column is consumed, which may take only part
                        // of a tab.
                        continues = indent < 4 && !blank && body[nonSpace] == '>';
                        if (continues)
                        {
                            AdvanceTo(nonSpace + 1);
                            if (pos < lineEnd && MdBlockSyntax.IsSpace(body[pos])) AdvanceColumns(1);
                            node.End = lineEnd;
                            node.EndLine = lineNumber;
                        }
                        break;
                    case Kind.Item or Kind.Footnote:
                        // An item that began with a blank line ends at a second blank line.
                        if (blank && node.Kind == Kind.Item && node.Children.Count == 0) continues = false;
                        else if (blank) AdvanceColumns(Math.Min(indent, node.Indent));
                        else if (indent >= node.Indent) AdvanceColumns(node.Indent);
                        else continues = false;
                        break;
                    case Kind.Fence or Kind.Math:
                        // A closing line needs the same marker, a run at least as long as the
                        // opening and only spaces after it. It is not content, and the fence is
                        // the last open block, so Close pops it and the rest of the line is
                        // ignored.
                        if (indent < 4 && !blank && ClosingRun(node.Marker, node.FenceLength) is { } run)
                        {
                            node.Closing = run;
                            node.End = lineEnd;
                            node.EndLine = lineNumber;
                            Close();
                            return 0;
                        }
                        // Content lines lose up to the opening fence's indent: with a fence
                        // indented 2, a line indented 4 keeps 2 columns.
                        AdvanceColumns(Math.Min(indent, node.Indent));
                        break;
                    case Kind.Indented:
                        // Blank lines inside indented code are kept here; Code removes the
                        // trailing ones when the block closes.
                        if (indent >= 4) AdvanceColumns(4);
                        else if (blank) AdvanceColumns(indent);
                        else continues = false;
                        break;
                    case Kind.Html:
                        // Kinds below 6 run through blank lines until HtmlEnds matches, and kinds
                        // 6 and 7 stop at the first blank line.
                        continues = !blank || node.HtmlKind < 6;
                        break;
                    case Kind.Paragraph or Kind.Table:
                        // Only a blank line ends these here. A non-blank line may still be taken
                        // over by a new block in step 2.
                        continues = !blank;
                        break;
                    case Kind.Container:
                        // The deepest open container that a closing fence fits takes the line.
                        if (indent < 4 && !blank && ClosingRun(':', node.FenceLength) is { } fence)
                        {
                            closer = node;
                            closerRun = fence;
                        }
                        else if (!blank)
                        {
                            node.End = lineEnd;
                            node.EndLine = lineNumber;
                        }
                        break;
                }
                if (!continues) break;
                matched = index;
            }

            // Blocks opened inside the container are closed first so that their records become its
            // children. The closing line itself adds no content.
            if (closer is not null)
            {
                while (open[^1] != closer) Close();
                closer.Closing = closerRun;
                closer.End = lineEnd;
                closer.EndLine = lineNumber;
                Close();
                return 0;
            }

            // 2. New block starts, as long as the last one opened is a container.
            var tip = open[^1];
            var container = open[matched];
            var allMatched = matched == open.Count - 1;
            var maybeLazy = tip.Kind == Kind.Paragraph;
            // Each container opener loops again on the rest of the line, so "> - x" opens a quote,
            // a list and an item. Leaf openers return, and code-like blocks take the line raw.
            while (container.Kind is not (Kind.Fence or Kind.Indented or Kind.Html or Kind.Math))
            {
                FindNonSpace();
                // Four or more columns of indent open indented code, but not when that would
                // interrupt a paragraph or when the line is blank.
                if (indent >= 4)
                {
                    if (maybeLazy || blank) break;
                    AdvanceColumns(4);
                    AddCode(Open(Kind.Indented, pos));
                    return 0;
                }
                if (blank) break;
                var c = body[nonSpace];
                if (c == '>')
                {
                    var quote = Open(Kind.Quote, nonSpace);
                    AdvanceTo(nonSpace + 1);
                    if (pos < lineEnd && MdBlockSyntax.IsSpace(body[pos])) AdvanceColumns(1);
                    quote.EndLine = lineNumber;
                }
                else if (c == '#' && MdBlockSyntax.AtxHeading(body, nonSpace, lineEnd, out var contentStart, out var contentEnd) is var level and > 0)
                {
                    var heading = Open(Kind.Heading, nonSpace);
                    heading.Level = level;
                    heading.Lines.Add(new Line(contentStart, contentEnd, 0, 0, lineNext));
                    Close();
                    return 0;
                }
                else if (c is '`' or '~' && MdBlockSyntax.Run(body, nonSpace, lineEnd, c) is var length and >= 3
                    && (c == '~' || body.IndexOf('`', nonSpace + length, lineEnd - nonSpace - length) < 0))
                {
                    var fence = Open(Kind.Fence, nonSpace);
                    fence.Marker = c;
                    fence.FenceLength = length;
                    fence.Indent = indent;
                    fence.InfoStart = MdBlockSyntax.SkipSpaces(body, nonSpace + length, lineEnd);
                    fence.InfoEnd = MdBlockSyntax.TrimEnd(body, fence.InfoStart, lineEnd);
                    fence.ContentStart = lineNext;
                    return 0;
                }
                else if (c == '<' && MdBlockSyntax.HtmlStart(body, nonSpace, lineEnd) is var kind and > 0
                    && (kind < 7 || (container.Kind != Kind.Paragraph && !(!allMatched && maybeLazy))))
                {
                    var html = Open(Kind.Html, nonSpace);
                    html.HtmlKind = kind;
                    AddCode(html);
                    return 0;
                }
                else if (container.Kind == Kind.Paragraph && MdBlockSyntax.SetextLevel(body, nonSpace, lineEnd) is var setext and > 0
                    && TakeDefinitions(container))
                {
                    container.Kind = Kind.Heading;
                    container.Level = setext;
                    container.Start = container.Lines[0].Start;
                    container.End = lineEnd;
                    container.EndLine = lineNumber;
                    Close();
                    return 0;
                }
                else if (extended && container.Kind == Kind.Paragraph && container.Lines.Count > 0 && c is '|' or '-' or ':'
                    && MdBlockSyntax.DelimiterColumns(body, nonSpace, lineEnd) is var columns and > 0
                    && MdBlockSyntax.SplitRow(body, container.Lines[^1].Start, container.Lines[^1].End).Count == columns)
                {
                    // The paragraph's last line is the header row; lines before it stay a paragraph.
                    var header = container.Lines[^1];
                    container.Lines.RemoveAt(container.Lines.Count - 1);
                    if (container.Lines.Count > 0)
                    {
                        container.End = container.Lines[^1].End;
                        // The lines left in the paragraph end on the line before the header, which
                        // is two lines above the delimiter row.
                        container.EndLine = lineNumber - 2;
                    }
                    // If the header was the paragraph's only line, the emptied paragraph is
                    // dropped by CloseParagraph.
                    Close();
                    // The table starts on the header's line, one line above the delimiter row.
                    var table = Open(Kind.Table, header.Start, lineNumber - 1);
                    table.Columns = columns;
                    table.Lines.Add(header);
                    table.EndLine = lineNumber;
                    return 0;
                }
                else if (c is '-' or '_' or '*' && MdBlockSyntax.IsThematicBreak(body, nonSpace, lineEnd))
                {
                    Open(Kind.Break, nonSpace);
                    Close();
                    return 0;
                }
                else if (footnotes is not null && c == '[' && container.Kind != Kind.Paragraph
                    && MdFootnotes.TryMarker(body, nonSpace, context, out var label, out var labelEnd)
                    && labelEnd < lineEnd && body[labelEnd] == ':')
                {
                    var labelSpan = new SourceSpan(nonSpace + 2, labelEnd - nonSpace - 3);
                    var normalized = LithoCharacters.NormalizeReferenceLabel(label, context);
                    var note = Open(Kind.Footnote, nonSpace);
                    var (binding, duplicate) = footnotes.Define(normalized, labelSpan, context);
                    note.Footnote = new LithoFootnoteDefinition(label, normalized, labelSpan, [], default) { Binding = binding, IsDuplicate = duplicate };
                    // Continuation lines of a footnote need four columns of indent.
                    note.Indent = 4;
                    AdvanceTo(MdBlockSyntax.SkipSpaces(body, labelEnd + 1, lineEnd));
                }
                else if (OpenListItem(container)) { }
                else if (extended && c == '$' && MdBlockSyntax.Run(body, nonSpace, lineEnd, '$') == 2
                    && MdBlockSyntax.SkipSpaces(body, nonSpace + 2, lineEnd) == lineEnd)
                {
                    var math = Open(Kind.Math, nonSpace);
                    math.Marker = '$';
                    math.FenceLength = 2;
                    math.Indent = indent;
                    return 0;
                }
                else if (extended && c == ':' && MdBlockSyntax.Run(body, nonSpace, lineEnd, ':') is var colons and >= 3)
                {
                    var name = MdBlockSyntax.SkipSpaces(body, nonSpace + colons, lineEnd);
                    var nameEnd = name;
                    while (nameEnd < lineEnd && (LithoCharacters.IsAsciiLetterOrDigit(body[nameEnd]) || body[nameEnd] is '-' or '_')) nameEnd++;
                    var directive = Open(Kind.Container, nonSpace);
                    directive.FenceLength = colons;
                    directive.Name = body[name..nameEnd];
                    directive.EndLine = lineNumber;
                    return 0;
                }
                else break;
                // After a container opens, the line is no longer a lazy candidate, and the next
                // iteration looks for blocks inside the new container.
                maybeLazy = false;
                container = open[^1];
            }

            // 3. The rest of the line: lazy continuation, a leaf's next line or a new paragraph.
            FindNonSpace();
            // Lazy continuation: the line did not match every open block, is not blank, the
            // deepest block was a paragraph and nothing new was opened. The unmatched blocks stay
            // open and the paragraph takes the line.
            if (!unmatchedClosed && !allMatched && !blank && tip.Kind == Kind.Paragraph)
            {
                AddTextLine(tip);
                return 0;
            }
            CloseUnmatched();
            container = open[^1];
            switch (container.Kind)
            {
                case Kind.Fence or Kind.Math or Kind.Indented or Kind.Html:
                    AddCode(container);
                    break;
                case Kind.Paragraph or Kind.Table:
                    AddTextLine(container);
                    break;
                default:
                    if (blank) break;
                    while (open[^1].Kind == Kind.List) Close();
                    // Replay is tried only at document level. The returned count, at least 1,
                    // tells Run how many lines to skip.
                    if (open.Count == 1 && reuse is not null
                        && reuse.TryParse(nonSpace, context, out var block, out var lineCount) && block is not null)
                    {
                        open[0].Children.Add(new Node(Kind.Reused, open[0], block.Span.Start, lineNumber)
                        {
                            Result = block,
                            End = block.Span.End,
                            EndLine = lineNumber + Math.Max(1, lineCount) - 1,
                        });
                        return Math.Max(1, lineCount);
                    }
                    var paragraph = Open(Kind.Paragraph, nonSpace);
                    // Context totals just before the paragraph, which CaptureRaw uses to charge a
                    // later replay of it.
                    paragraph.ScanBefore = context.ScanUnits;
                    paragraph.OutputBefore = context.OutputItems;
                    AddTextLine(paragraph);
                    break;
            }
            return 0;
        }

        /// <summary>
        /// At most nine digits, so int.Parse always fits in an int. The marker must be followed by
        /// a space, a tab or the end of the line. An item joins the open list only when the list's
        /// type and marker character match; otherwise a new list starts.
        /// </summary>
        private bool OpenListItem(Node container)
        {
            var marker = body[nonSpace];
            var ordered = false;
            var number = 0;
            var width = 1;
            if (char.IsAsciiDigit(marker))
            {
                while (width < 10 && nonSpace + width < lineEnd && char.IsAsciiDigit(body[nonSpace + width])) width++;
                if (width > 9 || nonSpace + width >= lineEnd || body[nonSpace + width] is not ('.' or ')')) return false;
                number = int.Parse(body.AsSpan(nonSpace, width), NumberStyles.None, CultureInfo.InvariantCulture);
                marker = body[nonSpace + width++];
                ordered = true;
            }
            else if (marker is not ('-' or '+' or '*')) return false;
            var after = nonSpace + width;
            if (after < lineEnd && !MdBlockSyntax.IsSpace(body[after])) return false;
            // Interrupting a paragraph needs content after the marker, and an ordered list must start at 1.
            if (container.Kind == Kind.Paragraph && (MdBlockSyntax.SkipSpaces(body, after, lineEnd) == lineEnd || (ordered && number != 1)))
                return false;
            var markerStart = nonSpace;
            var markerIndent = indent;
            CloseUnmatched();
            var list = open[^1];
            if (list.Kind != Kind.List || list.Ordered != ordered || list.Marker != marker)
            {
                list = Open(Kind.List, markerStart);
                list.Ordered = ordered;
                list.Marker = marker;
                // Number is the first item's number; later items' numbers are not stored.
                list.Number = number;
            }
            var item = Open(Kind.Item, markerStart);
            AdvanceTo(after);
            FindNonSpace();
            // Five or more spaces after the marker start indented code one column after it.
            var padding = blank || indent >= 5 ? 1 : indent;
            if (!blank) AdvanceColumns(padding);
            // For "1.  foo": width 2 and padding 2 give Indent 4. For "-      code": padding falls
            // back to 1, so Indent is 2 and the remaining columns open indented code inside the
            // item.
            item.Indent = markerIndent + width + padding;
            return true;
        }

        /// <summary>
        /// Returns the span of the marker run at nonSpace. After an opening of 3 backticks, "````"
        /// closes the fence and "``" does not.
        /// </summary>
        private SourceSpan? ClosingRun(char marker, int length)
        {
            var run = MdBlockSyntax.Run(body, nonSpace, lineEnd, marker);
            return run >= length && MdBlockSyntax.SkipSpaces(body, nonSpace + run, lineEnd) == lineEnd ? new SourceSpan(nonSpace, run) : null;
        }

        /// <summary>
        /// Only looks ahead and never moves the cursor. Tab widths depend on col, and a partly
        /// consumed tab counts only its remaining columns because col already includes the consumed
        /// part.
        /// </summary>
        private void FindNonSpace()
        {
            var cursor = pos;
            var column = col;
            while (cursor < lineEnd && MdBlockSyntax.IsSpace(body[cursor]))
            {
                column += body[cursor] == '\t' ? 4 - column % 4 : 1;
                cursor++;
            }
            nonSpace = cursor;
            indent = column - col;
            blank = cursor == lineEnd;
        }

        /// <summary>Consumes columns; a tab wider than what is left is consumed in part.</summary>
        private void AdvanceColumns(int columns)
        {
            while (columns > 0 && pos < lineEnd)
            {
                var width = body[pos] == '\t' ? 4 - col % 4 : 1;
                if (width > columns)
                {
                    col += columns;
                    partial = true;
                    return;
                }
                col += width;
                columns -= width;
                pos++;
                partial = false;
            }
        }

        /// <summary>
        /// Always consumes whole characters, so it clears any partial tab.
        /// </summary>
        private void AdvanceTo(int index)
        {
            while (pos < index)
            {
                col += body[pos] == '\t' ? 4 - col % 4 : 1;
                pos++;
            }
            partial = false;
        }

        /// <summary>
        /// Runs at most once per line; later calls on the same line do nothing.
        /// </summary>
        private void CloseUnmatched()
        {
            if (unmatchedClosed) return;
            unmatchedClosed = true;
            while (open.Count - 1 > matched) Close();
        }

        /// <summary>
        /// Pops blocks until the top can hold the new kind: a list takes only items, and items need
        /// a list. Leaves on top are always closed. Container kinds raise depth and report it
        /// through context.Nest.
        /// </summary>
        private Node Open(Kind kind, int start, int? line = null)
        {
            CloseUnmatched();
            while (!(open[^1].Kind == Kind.List ? kind == Kind.Item
                : open[^1].Kind is Kind.Document or Kind.Quote or Kind.Item or Kind.Container or Kind.Footnote && kind != Kind.Item))
                Close();
            if (kind is Kind.Quote or Kind.Item or Kind.Container or Kind.Footnote) context.Nest(++depth);
            var node = new Node(kind, open[^1], start, line ?? lineNumber) { End = lineEnd };
            open[^1].Children.Add(node);
            open.Add(node);
            return node;
        }

        /// <summary>
        /// Leading spaces are dropped and recorded as the line's indent columns for the line map.
        /// </summary>
        private void AddTextLine(Node node)
        {
            node.Lines.Add(new Line(nonSpace, lineEnd, indent, 0, lineNext));
            node.End = lineEnd;
            node.EndLine = lineNumber;
        }

        private void AddCode(Node node)
        {
            // With a partly consumed tab, the content starts after the tab and Spaces holds its
            // unconsumed columns.
            node.Lines.Add(new Line(partial ? pos + 1 : pos, lineEnd, 0, partial ? 4 - col % 4 : 0, lineNext));
            // Blank lines in indented code do not extend the span, so trailing blank lines stay
            // outside it.
            if (node.Kind != Kind.Indented || !blank)
            {
                node.End = lineEnd;
                node.EndLine = lineNumber;
            }
            // HTML kinds 1 to 5 include the line that ends them and then close.
            if (node.Kind == Kind.Html && node.HtmlKind <= 5 && MdBlockSyntax.HtmlEnds(body, pos, lineEnd, node.HtmlKind)) Close();
        }

        /// <summary>Closes the innermost open block and builds its Litho record.</summary>
        private void Close()
        {
            var node = open[^1];
            open.RemoveAt(open.Count - 1);
            // Undoes the depth increment that Open made for container kinds.
            if (node.Kind is Kind.Quote or Kind.Item or Kind.Container or Kind.Footnote) depth--;
            if (node.Children.Count > 0)
            {
                node.End = Math.Max(node.End, node.Children[^1].End);
                node.EndLine = Math.Max(node.EndLine, node.Children[^1].EndLine);
            }
            var span = new SourceSpan(node.Start, node.End - node.Start);
            // Lists build their items from Children themselves in List, so the shared conversion
            // is skipped for them.
            List<LithoBlock> children = node.Kind is Kind.List ? [] : node.Children.ConvertAll(child => (LithoBlock)child.Result!);
            switch (node.Kind)
            {
                case Kind.Paragraph:
                    CloseParagraph(node);
                    // Returns before context.Emit, because CloseParagraph emits only when the
                    // paragraph is kept.
                    return;
                case Kind.Heading:
                    node.Result = new LithoHeading(node.Level, [Raw(node.Lines)], span);
                    break;
                case Kind.Fence or Kind.Indented:
                    node.Result = Code(node, span);
                    break;
                case Kind.Html:
                    node.Result = new LithoHtmlBlock(Content(node.Lines, null), span);
                    break;
                case Kind.Math:
                    var math = Content(node.Lines, null);
                    // Drops the newline that Content appends after the last line.
                    node.Result = new LithoMath(math.Length > 0 ? math[..^1] : math, span);
                    break;
                case Kind.Table:
                    node.Result = Table(node, span);
                    break;
                case Kind.Break:
                    node.Result = new LithoBreak(span);
                    break;
                case Kind.Quote:
                    node.Result = new LithoQuote(children, span);
                    break;
                case Kind.Container:
                    node.Result = AdmonitionKinds.Contains(node.Name)
                        ? new LithoAdmonition(node.Name, children, span)
                        : new LithoDirective(node.Name, children, span);
                    break;
                case Kind.Footnote:
                    node.Result = node.Footnote! with { Children = children, Span = span };
                    break;
                case Kind.Item:
                    node.Result = new LithoItem(children, node.Checked, span);
                    break;
                case Kind.List:
                    node.Result = List(node, span);
                    break;
            }
            context.Emit();
        }

        private void CloseParagraph(Node node)
        {
            var parent = node.Parent!;
            if (!TakeDefinitions(node))
            {
                // A paragraph being closed is always its parent's last child. Definitions that follow
                // the parent's earlier lines with no blank line still extend it, so a list stays tight.
                parent.Children.RemoveAt(parent.Children.Count - 1);
                // The line this paragraph would have to follow: the end of the previous sibling,
                // or the parent's own end when there is none.
                var before = parent.Children.Count > 0 ? parent.Children[^1].EndLine : parent.EndLine;
                if (node.StartLine <= before + 1) parent.EndLine = Math.Max(parent.EndLine, node.EndLine);
                return;
            }
            // A task marker is read only from an item's first child when that child starts on the
            // item's own line.
            if (extended && parent.Kind == Kind.Item && parent.Children[0] == node && node.StartLine == parent.StartLine)
                TaskMarker(node, parent);
            var start = node.Lines[0].Start;
            var paragraph = new LithoParagraph([Raw(node.Lines)], new SourceSpan(start, node.End - start));
            node.Result = paragraph;
            context.Emit();
            // Only top-level paragraphs are offered for replay, matching the document-only check
            // in ProcessLine.
            if (reuse is not null && parent.Kind == Kind.Document)
                reuse.CaptureRaw(paragraph, node.Lines.Count, context, node.ScanBefore, node.OutputBefore);
        }

        /// <summary>"[ ]", "[x]" or "[X]" and a space or tab before text mark a task item.</summary>
        private void TaskMarker(Node node, Node item)
        {
            // Needs at least four characters and some text after the marker: "[x] done" sets
            // Checked to true and moves the start to 'd', while "[ ]" alone stays plain text.
            var line = node.Lines[0];
            var start = line.Start;
            if (line.End - start < 4 || body[start] != '[' || body[start + 1] is not (' ' or 'x' or 'X')
                || body[start + 2] != ']' || !MdBlockSyntax.IsSpace(body[start + 3]))
                return;
            var text = MdBlockSyntax.SkipSpaces(body, start + 3, line.End);
            if (text == line.End) return;
            item.Checked = body[start + 1] != ' ';
            node.Lines[0] = line with { Start = text };
        }

        /// <summary>
        /// Registers the link reference definitions that open a paragraph and drops their lines;
        /// returns whether any line is left.
        /// </summary>
        private bool TakeDefinitions(Node node)
        {
            // Quick exit when the first line does not start with '['. It then returns whether any
            // lines exist.
            if (node.Lines.Count == 0 || body[node.Lines[0].Start] != '[') return node.Lines.Count > 0;
            var raw = Raw(node.Lines);
            var map = raw.Map;
            var cursor = 0;
            // Definitions are parsed from the joined text and mapped back to body offsets. TryAdd
            // keeps the first definition of a label for resolution, while Definitions lists every
            // one.
            while (MdBlockSyntax.TryDefinition(raw.Text, cursor, context, out var definition))
            {
                var start = map.Global(definition.Start);
                context.Definitions.Add(new MdReferenceDefinition(
                    definition.Label,
                    new MdRawRange(start, map.GlobalEnd(definition.End) - start),
                    new MdRawRange(map.Global(definition.DestinationStart), definition.DestinationEnd - definition.DestinationStart),
                    definition.Url,
                    definition.Title));
                context.References.TryAdd(
                    LithoCharacters.NormalizeReferenceLabel(definition.Label, context),
                    new LithoReference(definition.Url, definition.Title ?? ""));
                context.Emit();
                cursor = definition.Next;
            }
            var consumed = 0;
            while (consumed < map.LocalStarts.Length && map.LocalStarts[consumed] < cursor) consumed++;
            node.Lines.RemoveRange(0, consumed);
            return node.Lines.Count > 0;
        }

        /// <summary>Lines joined by '\n' with the last line's trailing spaces removed, and their map.</summary>
        private LithoRawText Raw(List<Line> lines)
        {
            var builder = new StringBuilder();
            var localStarts = new int[lines.Count];
            var bodyStarts = new int[lines.Count];
            var indents = new int[lines.Count];
            var bodyEnd = 0;
            for (var index = 0; index < lines.Count; index++)
            {
                var line = lines[index];
                if (index > 0) builder.Append('\n');
                localStarts[index] = builder.Length;
                bodyStarts[index] = line.Start;
                indents[index] = line.Indent;
                // Only the last line is trimmed, so for "foo" and "bar  " the text is "foo\nbar"
                // with localStarts [0, 4].
                bodyEnd = index == lines.Count - 1 ? MdBlockSyntax.TrimEnd(body, line.Start, line.End) : line.End;
                builder.Append(body, line.Start, bodyEnd - line.Start);
            }
            return new LithoRawText(builder.ToString(), new LithoLineMap(localStarts, bodyStarts, bodyEnd, builder.Length)
            {
                ParagraphIndentColumns = indents,
            });
        }

        /// <summary>
        /// Each line followed by '\n'. With segments, characters copied from the body become Linear
        /// segments, a split tab's spaces and a CR or CRLF ending Atomic ones, and the newline added
        /// after a last line without ending an Unknown one.
        /// </summary>
        private string Content(List<Line> lines, List<MdSourceSegment>? segments)
        {
            var builder = new StringBuilder();
            foreach (var line in lines)
            {
                if (line.Spaces > 0)
                {
                    Segment(builder.Length, line.Spaces, line.Start - 1, 1, MdSegmentKind.Atomic);
                    builder.Append(' ', line.Spaces);
                }
                Segment(builder.Length, line.End - line.Start, line.Start, line.End - line.Start, MdSegmentKind.Linear);
                builder.Append(body, line.Start, line.End - line.Start);
                if (line.Next == line.End) Segment(builder.Length, 1, -1, 0, MdSegmentKind.Unknown);
                else Segment(builder.Length, 1, line.End, line.Next - line.End,
                    line.Next - line.End == 1 && body[line.End] == '\n' ? MdSegmentKind.Linear : MdSegmentKind.Atomic);
                builder.Append('\n');
            }
            return builder.ToString();

            void Segment(int decoded, int length, int raw, int rawLength, MdSegmentKind kind)
            {
                if (segments is null || length == 0) return;
                // A Linear segment extends the previous Linear one when both its decoded and raw
                // offsets follow on directly. For example, a line and its LF ending merge into one
                // segment.
                if (kind == MdSegmentKind.Linear && segments.Count > 0 && segments[^1] is { Kind: MdSegmentKind.Linear } last
                    && last.DecodedSpan.End == decoded && last.RawSpan!.Value.End == raw)
                {
                    segments[^1] = new MdSourceSegment(new MdRawRange(last.DecodedSpan.Start, last.DecodedSpan.Length + length),
                        new MdRawRange(last.RawSpan.Value.Start, last.RawSpan.Value.Length + rawLength), kind);
                    return;
                }
                // Unknown segments pass raw -1 and get a null RawSpan.
                segments.Add(new MdSourceSegment(new MdRawRange(decoded, length), raw < 0 ? null : new MdRawRange(raw, rawLength), kind));
            }
        }

        private LithoCode Code(Node node, SourceSpan span)
        {
            var lines = node.Lines;
            if (node.Kind == Kind.Indented)
            {
                while (lines.Count > 0 && MdBlockSyntax.SkipSpaces(body, lines[^1].Start, lines[^1].End) == lines[^1].End) lines.RemoveAt(lines.Count - 1);
                return new LithoCode(false, Content(lines, null), null, span);
            }
            var segments = new List<MdSourceSegment>();
            var text = Content(lines, segments);
            var info = MdBlockSyntax.Decode(body[node.InfoStart..node.InfoEnd]);
            // The language is the decoded info string up to its first space or tab; an empty info
            // string gives null.
            var wordEnd = info.AsSpan().IndexOfAny(' ', '\t');
            // Every line up to a closing fence is a content line, so the last one ends the content.
            var contentEnd = lines.Count > 0 ? lines[^1].Next : node.ContentStart;
            return new LithoCode(true, text, info.Length == 0 ? null : wordEnd < 0 ? info : info[..wordEnd], span)
            {
                FenceSyntax = new MdFenceSyntax(
                    new SourceSpan(node.Start, node.FenceLength),
                    node.InfoEnd > node.InfoStart ? new SourceSpan(node.InfoStart, node.InfoEnd - node.InfoStart) : null,
                    new SourceSpan(node.ContentStart, contentEnd - node.ContentStart),
                    node.Closing,
                    info,
                    new MdTextProjection(text, segments)),
            };
        }

        private LithoTable Table(Node node, SourceSpan span)
        {
            var rows = new List<IReadOnlyList<IReadOnlyList<LithoInline>>>();
            var cellSpans = new List<IReadOnlyList<SourceSpan>>();
            foreach (var line in node.Lines)
            {
                var cells = MdBlockSyntax.SplitRow(body, line.Start, line.End);
                var rowEnd = MdBlockSyntax.TrimEnd(body, line.Start, line.End);
                var row = new IReadOnlyList<LithoInline>[node.Columns];
                var spans = new List<SourceSpan>();
                for (var index = 0; index < node.Columns; index++)
                {
                    // Missing cells are empty and have no span; cells past the header's count are dropped.
                    var (start, end) = index < cells.Count ? cells[index] : (rowEnd, rowEnd);
                    if (index < cells.Count) spans.Add(new SourceSpan(start, end - start));
                    row[index] = [Cell(start, end)];
                    // Emit is charged once per cell, including padded empty cells.
                    context.Emit();
                }
                rows.Add(row);
                cellSpans.Add(spans);
            }
            return new LithoTable(rows, cellSpans, span);
        }

        /// <summary>Cell text with each "\|" read as '|', recorded in EscapedPipes.</summary>
        private LithoRawText Cell(int start, int end)
        {
            var builder = new StringBuilder(end - start);
            var pipes = new List<int>();
            for (var index = start; index < end; index++)
            {
                if (body[index] == '\\' && index + 1 < end)
                {
                    // "a\|b" becomes "a|b" with EscapedPipes [1]. Any other backslash is kept with
                    // the character after it, and a backslash at the cell's end is copied as is.
                    if (body[++index] == '|') pipes.Add(builder.Length);
                    else builder.Append('\\');
                }
                builder.Append(body[index]);
            }
            return new LithoRawText(builder.ToString(), new LithoLineMap([0], [start], end, builder.Length) { EscapedPipes = [.. pipes] });
        }

        /// <summary>A list is loose when a blank line separates two items or two blocks of an item.</summary>
        private static LithoList List(Node node, SourceSpan span)
        {
            var items = node.Children;
            var tight = true;
            for (var index = 0; index < items.Count && tight; index++)
            {
                if (index + 1 < items.Count && items[index + 1].StartLine > items[index].EndLine + 1) tight = false;
                var children = items[index].Children;
                for (var child = 0; child + 1 < children.Count && tight; child++)
                    tight = children[child + 1].StartLine <= children[child].EndLine + 1;
            }
            return new LithoList(node.Ordered, node.Number, items.ConvertAll(item => (LithoItem)item.Result!), tight, span);
        }
    }
}
