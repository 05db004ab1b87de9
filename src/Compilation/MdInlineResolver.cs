namespace Velbenia.Compilation;

/// <summary>
/// Resolve phase: every LithoRawText into inlines, keeping the raw text in RawContent.
/// CommonMark 0.31.2 inlines; strikethrough and inline math unless the profile is CommonMark;
/// footnote references when footnotes are on.
/// </summary>
/// <remarks>
/// Conventions. Every Span is the body span of the whole construct: markers, brackets and
/// destination included, an image's '!' too. Adjacent plain text is merged into one LithoText whose
/// Projection joins a Linear piece per copied run and an Atomic piece per escape or entity, so
/// MdSourceMapping.Map of any decoded character gives its own raw characters; delimiters left
/// unmatched are plain text. Spaces stripped around a line ending belong to no node. A line
/// break's Projection is its "\n": Linear on the line ending, Atomic over "\\\n" for a backslash
/// break, whose Span covers both; a hard break by spaces spans only the line ending's first
/// character (MdSyntaxFactory widens it). Code spans, math and autolinks project their content
/// (inside the markers) linearly, a code span's line endings as its spaces. Brackets whose text is
/// a valid label that matches no definition (shortcut or collapsed) stay text: with plain content
/// they become their own LithoText "[label]" (with the '!' of an image) carrying
/// UnresolvedReference = the label as written, never merged with neighbours; when the brackets
/// hold other inlines, the opening "[" alone carries it. A failed full reference "[text][label]"
/// marks nothing itself; its "[label]" is then tried as a shortcut and marks itself. Inline
/// containers (emphasis, strikethrough, links) are nested at most MaxNestingDepth deep, counted
/// from 1 within one raw text. Strikethrough takes runs of exactly two '~'; inline math a run of
/// one or two '$' (see Math).
/// </remarks>
internal static class MdInlineResolver
{
    internal static IReadOnlyList<LithoBlock> Resolve(IReadOnlyList<LithoBlock> blocks, MdParseContext context, MdFootnoteState? footnotes, MdParagraphReuse? reuse)
    {
        var result = new LithoBlock[blocks.Count];
        for (var i = 0; i < blocks.Count; i++)
        {
            context.Scan();
            var block = blocks[i];
            if (reuse is not null && reuse.TryResolve(block, context, out var reused) && reused is not null)
            {
                result[i] = reused;
                continue;
            }

            // The totals from before the block let reuse replay exactly its work later.
            var scanBefore = context.ScanUnits;
            var outputBefore = context.OutputItems;
            result[i] = Block(block, context, footnotes);
            reuse?.CaptureResolved(block, result[i], context, scanBefore, outputBefore);
        }

        return result;
    }

    /// <summary>The inlines of one raw text.</summary>
    internal static IReadOnlyList<LithoInline> Inlines(LithoRawText raw, MdParseContext context, MdFootnoteState? footnotes) =>
        new Parser(raw, context, footnotes).Parse();

    private static LithoBlock Block(LithoBlock block, MdParseContext context, MdFootnoteState? footnotes)
    {
        context.Scan();
        switch (block)
        {
            case LithoParagraph { Inlines: [LithoRawText raw] } paragraph:
                return paragraph with { Inlines = Inlines(raw, context, footnotes), RawContent = raw };
            case LithoHeading { Inlines: [LithoRawText raw] } heading:
                return heading with { Inlines = Inlines(raw, context, footnotes), RawContent = raw };
            case LithoTable table:
                var rows = new IReadOnlyList<IReadOnlyList<LithoInline>>[table.Rows.Count];
                for (var row = 0; row < rows.Length; row++)
                {
                    var cells = new IReadOnlyList<LithoInline>[table.Rows[row].Count];
                    for (var cell = 0; cell < cells.Length; cell++)
                    {
                        context.Scan();
                        var inlines = table.Rows[row][cell];
                        cells[cell] = inlines is [LithoRawText raw] ? Inlines(raw, context, footnotes) : inlines;
                    }

                    rows[row] = cells;
                }

                return table with { Rows = rows };
            case LithoQuote quote:
                return quote with { Children = Blocks(quote.Children, context, footnotes) };
            case LithoList list:
                var items = new LithoItem[list.Items.Count];
                for (var item = 0; item < items.Length; item++)
                    items[item] = list.Items[item] with { Children = Blocks(list.Items[item].Children, context, footnotes) };
                return list with { Items = items };
            case LithoAdmonition admonition:
                return admonition with { Children = Blocks(admonition.Children, context, footnotes) };
            case LithoDirective directive:
                return directive with { Children = Blocks(directive.Children, context, footnotes) };
            case LithoFootnoteDefinition definition:
                return definition with { Children = Blocks(definition.Children, context, footnotes) };
            default:
                return block;
        }
    }

    private static LithoBlock[] Blocks(IReadOnlyList<LithoBlock> blocks, MdParseContext context, MdFootnoteState? footnotes)
    {
        var result = new LithoBlock[blocks.Count];
        for (var i = 0; i < result.Length; i++) result[i] = Block(blocks[i], context, footnotes);
        return result;
    }

    private enum Kind { Text, Leaf, Emphasis, Strike, Link }

    /// <summary>Local text [From, From+Length): copied when Decoded is null, else one escape or entity.</summary>
    private readonly record struct Piece(int From, int Length, string? Decoded);

    /// <summary>
    /// One node of the working list over local range [Start, End). Text without Pieces is copied
    /// as is (delimiter runs, brackets). Containers hold their children as a list from First.
    /// </summary>
    private sealed class Item
    {
        internal Kind Kind;
        internal int Start, End;
        internal Item? Prev, Next, First;
        internal List<Piece>? Pieces;
        internal string? Unresolved;
        internal LithoInline? Leaf;
        internal int Level;
        internal string Url = string.Empty;
        internal string? Title;
        internal MdLinkSyntax? Syntax;
        internal bool Image;

        // A delimiter run: Count of its Original characters are left; Order ranks it in the stack.
        internal char Delimiter;
        internal int Count, Original, Order;
        internal bool CanOpen, CanClose, Stacked;
        internal Item? Below, Above;

        // A bracket opener; Order is the delimiter order when it was pushed.
        internal bool Active;
    }

    private sealed class Parser(LithoRawText raw, MdParseContext context, MdFootnoteState? footnotes)
    {
        private readonly string s = raw.Text;
        private readonly LithoLineMap map = raw.Map;
        private readonly bool extensions = !context.Options.IsCommonMark;
        private readonly Item head = new();
        private readonly List<Item> brackets = [];
        // Searches that found nothing from a position find nothing from any later one.
        private readonly Dictionary<(char Marker, int Run), int> failures = [];
        private Dictionary<int, List<int>>? backticks;
        private readonly Dictionary<string, (int From, int Found)> finds = new(StringComparer.Ordinal);
        private Item? tail;
        private Item? delimiters;
        private int order;

        private int N => s.Length;

        internal IReadOnlyList<LithoInline> Parse()
        {
            tail = head;
            var i = 0;
            var literal = 0;
            while (i < N)
            {
                context.Scan();
                var c = s[i];
                if (!(c is '\\' or '&' or '`' or '*' or '_' or '[' or ']' or '!' or '<' or '\n' || extensions && c is '~' or '$'))
                {
                    i++;
                    continue;
                }

                if (c == '\n')
                {
                    // Spaces before a line ending are dropped; two or more make it hard.
                    var k = i;
                    while (k > literal && s[k - 1] == ' ') k--;
                    Copy(literal, k);
                    Append(LeafItem(new LithoLineBreak(i - k >= 2, Span(i, i + 1)) { Projection = Local("\n", i, 1, false) }, i, i + 1));
                    i = literal = MdBlockSyntax.SkipSpaces(s, i + 1, N);
                    continue;
                }

                Copy(literal, i);
                i = literal = c switch
                {
                    '\\' => Backslash(i),
                    '&' => Ampersand(i),
                    '`' => CodeSpan(i),
                    '[' => OpenBracket(i),
                    ']' => CloseBracket(i),
                    '!' => Bang(i),
                    '<' => Angle(i),
                    '$' => Math(i),
                    _ => DelimiterRun(i, c),
                };
            }

            Copy(literal, N);
            ProcessEmphasis(0);
            return Build(head.Next, 1);
        }

        // ---- text and leaves

        private void Append(Item item)
        {
            tail!.Next = item;
            item.Prev = tail;
            tail = item;
        }

        private void Unlink(Item item)
        {
            item.Prev!.Next = item.Next;
            if (item.Next is not null) item.Next.Prev = item.Prev;
            else tail = item.Prev;
        }

        private static Item LeafItem(LithoInline leaf, int start, int end) => new() { Kind = Kind.Leaf, Leaf = leaf, Start = start, End = end };

        private void Copy(int from, int to)
        {
            if (to > from) AddText(from, to - from, null);
        }

        private void AddText(int from, int length, string? decoded)
        {
            if (tail is { Kind: Kind.Text, Pieces: { } pieces, Unresolved: null } && tail.End == from)
            {
                AddPiece(pieces, new Piece(from, length, decoded));
                tail.End = from + length;
            }
            else
                Append(new Item { Kind = Kind.Text, Start = from, End = from + length, Pieces = [new Piece(from, length, decoded)] });
        }

        private static void AddPiece(List<Piece> pieces, Piece piece)
        {
            // Copied runs that touch become one, so a plain text gets one Linear projection.
            if (piece.Decoded is null && pieces.Count != 0 && pieces[^1] is { Decoded: null } last && last.From + last.Length == piece.From)
                pieces[^1] = last with { Length = last.Length + piece.Length };
            else
                pieces.Add(piece);
        }

        private static void AddPieces(List<Piece> pieces, Item item)
        {
            if (item.Pieces is null) AddPiece(pieces, new Piece(item.Start, item.End - item.Start, null));
            else foreach (var piece in item.Pieces) AddPiece(pieces, piece);
        }

        private SourceSpan Span(int from, int to)
        {
            var start = map.Global(from);
            return new SourceSpan(start, map.GlobalEnd(to) - start);
        }

        private MdTextProjection Local(string decoded, int from, int length, bool atomic) =>
            MdSourceMapping.Local(decoded, s.Substring(from, length), map, from, length, atomic);

        private int Run(int i, char c)
        {
            var run = MdBlockSyntax.Run(s, i, N, c);
            context.Scan(run);
            return run;
        }

        private static bool IsWhitespace(char c) => LithoCharacters.IsCommonMarkWhitespace(c);

        private bool IsPunctuation(int index) => LithoCharacters.IsCommonMarkPunctuation(s, index);

        // ---- escapes, entities, code spans, math

        private int Backslash(int i)
        {
            if (i + 1 < N && s[i + 1] == '\n')
            {
                Append(LeafItem(new LithoLineBreak(true, Span(i, i + 2)) { Projection = Local("\n", i, 2, true) }, i, i + 2));
                return MdBlockSyntax.SkipSpaces(s, i + 2, N);
            }

            if (LithoCharacters.IsEscape(s, i))
            {
                AddText(i, 2, s[i + 1].ToString());
                return i + 2;
            }

            AddText(i, 1, null);
            return i + 1;
        }

        private int Ampersand(int i)
        {
            // An entity becomes one atomic piece; an unknown one is plain text from its '&'.
            var decoded = MdBlockSyntax.Entity(s, i, out var length);
            if (decoded is null) length = 1;
            context.Scan(length);
            AddText(i, length, decoded);
            return i + length;
        }

        private int CodeSpan(int i)
        {
            var run = Run(i, '`');
            var open = i + run;
            var close = BacktickRun(run, open);
            if (close < 0)
            {
                AddText(i, run, null);
                return open;
            }

            // Line endings become spaces; one space comes off each end unless the code is all spaces.
            var from = open;
            var code = s.Substring(open, close - open).Replace('\n', ' ');
            if (code.Length >= 2 && code[0] == ' ' && code[^1] == ' ' && code.AsSpan().Trim(' ').Length != 0)
            {
                code = code[1..^1];
                from++;
            }

            Append(LeafItem(new LithoCodeSpan(code, Span(i, close + run)) { Projection = Local(code, from, code.Length, false) }, i, close + run));
            return close + run;
        }

        /// <summary>
        /// Inline math: a run of one or two '$' up to the next run of the same length, with
        /// content. A single '$' must not open before whitespace nor close after whitespace or
        /// before a digit, so "$5 and $6" stays text. Backslash pairs inside are skipped.
        /// </summary>
        private int Math(int i)
        {
            var run = Run(i, '$');
            var open = i + run;
            var close = run > 2 || run == 1 && (open >= N || IsWhitespace(s[open])) ? -1 : MathCloser(run, open);
            if (close < 0)
            {
                AddText(i, run, null);
                return open;
            }

            var content = s.Substring(open, close - open);
            Append(LeafItem(new LithoMathInline(content, Span(i, close + run)) { Projection = Local(content, open, content.Length, false) }, i, close + run));
            return close + run;
        }

        /// <summary>
        /// The first backtick run of exactly length run starting at or after from, or -1. All runs
        /// are listed by length on first use, so no code span search rescans the text.
        /// </summary>
        private int BacktickRun(int run, int from)
        {
            if (backticks is null)
            {
                backticks = [];
                for (var k = s.IndexOf('`'); k >= 0; k = s.IndexOf('`', k))
                {
                    var start = k;
                    k += Run(k, '`');
                    if (!backticks.TryGetValue(k - start, out var list)) backticks[k - start] = list = [];
                    list.Add(start);
                }

                context.Scan(N);
            }

            if (!backticks.TryGetValue(run, out var starts)) return -1;
            var index = starts.BinarySearch(from);
            if (index < 0) index = ~index;
            return index < starts.Count ? starts[index] : -1;
        }

        /// <summary>
        /// A search that found no closer from a position finds none from any later one, so a
        /// failure is remembered per run length.
        /// </summary>
        private int MathCloser(int run, int open)
        {
            if (failures.TryGetValue(('$', run), out var failed) && failed <= open) return -1;
            var p = open;
            while (p < N)
            {
                context.Scan();
                if (s[p] != '$')
                {
                    p += s[p] == '\\' ? 2 : 1;
                    continue;
                }

                var r = p + Run(p, '$');
                if (r - p == run && p > open && (run == 2 || !IsWhitespace(s[p - 1]) && (r >= N || !char.IsAsciiDigit(s[r])))) return p;
                p = r;
            }

            failures[('$', run)] = open;
            return -1;
        }

        // ---- emphasis and strikethrough

        private int DelimiterRun(int i, char c)
        {
            var run = Run(i, c);
            var end = i + run;
            var prevWhitespace = i == 0 || IsWhitespace(s[i - 1]);
            var prevPunctuation = i > 0 && IsPunctuation(i > 1 && char.IsLowSurrogate(s[i - 1]) && char.IsHighSurrogate(s[i - 2]) ? i - 2 : i - 1);
            var nextWhitespace = end >= N || IsWhitespace(s[end]);
            var nextPunctuation = end < N && IsPunctuation(end);
            var left = !nextWhitespace && (!nextPunctuation || prevWhitespace || prevPunctuation);
            var right = !prevWhitespace && (!prevPunctuation || nextWhitespace || nextPunctuation);
            var canOpen = c == '_' ? left && (!right || prevPunctuation) : left;
            var canClose = c == '_' ? right && (!left || nextPunctuation) : right;
            if (c == '~' && run != 2 || !canOpen && !canClose)
            {
                AddText(i, run, null);
                return end;
            }

            var item = new Item { Kind = Kind.Text, Start = i, End = end, Delimiter = c, Count = run, Original = run, CanOpen = canOpen, CanClose = canClose, Order = ++order, Stacked = true, Below = delimiters };
            if (delimiters is not null) delimiters.Above = item;
            delimiters = item;
            Append(item);
            return end;
        }

        private void RemoveDelimiter(Item item)
        {
            if (item.Below is not null) item.Below.Above = item.Above;
            if (item.Above is not null) item.Above.Below = item.Below;
            else delimiters = item.Below;
            item.Stacked = false;
        }

        /// <summary>CommonMark's process emphasis over the delimiters above order bottom.</summary>
        private void ProcessEmphasis(int bottom)
        {
            var current = delimiters;
            if (current is null || current.Order <= bottom) return;
            while (current.Below is { } below && below.Order > bottom)
            {
                context.Scan();
                current = below;
            }

            var openersBottom = new Dictionary<(char, bool, int), int>();
            while (current is not null)
            {
                context.Scan();
                if (!current.CanClose)
                {
                    current = current.Above;
                    continue;
                }

                var key = (current.Delimiter, current.CanOpen, current.Original % 3);
                var floor = System.Math.Max(bottom, openersBottom.GetValueOrDefault(key, bottom));
                var opener = current.Below;
                while (opener is not null && opener.Order > floor && !Matches(opener, current))
                {
                    context.Scan();
                    opener = opener.Below;
                }

                if (opener is null || opener.Order <= floor)
                {
                    openersBottom[key] = current.Below?.Order ?? bottom;
                    var above = current.Above;
                    if (!current.CanOpen) RemoveDelimiter(current);
                    current = above;
                    continue;
                }

                var use = current.Delimiter == '~' || opener.Count >= 2 && current.Count >= 2 ? 2 : 1;
                opener.Count -= use;
                opener.End -= use;
                current.Count -= use;
                current.Start += use;
                var container = new Item { Kind = current.Delimiter == '~' ? Kind.Strike : Kind.Emphasis, Level = use, Start = opener.End, End = current.Start };
                if (opener.Next != current)
                {
                    container.First = opener.Next;
                    container.First!.Prev = null;
                    current.Prev!.Next = null;
                }

                opener.Next = container;
                container.Prev = opener;
                container.Next = current;
                current.Prev = container;
                for (var between = opener.Above; between is not null && between != current; between = between.Above) between.Stacked = false;
                opener.Above = current;
                current.Below = opener;
                if (opener.Count == 0)
                {
                    Unlink(opener);
                    RemoveDelimiter(opener);
                }

                if (current.Count == 0)
                {
                    var above = current.Above;
                    Unlink(current);
                    RemoveDelimiter(current);
                    current = above;
                }
            }

            while (delimiters is not null && delimiters.Order > bottom) RemoveDelimiter(delimiters);
        }

        private static bool Matches(Item opener, Item closer)
        {
            if (opener.Delimiter != closer.Delimiter || !opener.CanOpen) return false;
            if (closer.Delimiter == '~') return true;
            // The rule of three: a run that may both open and close does not pair when the sum of
            // the run lengths is a multiple of 3, unless both are.
            return !((opener.CanClose || closer.CanOpen) && (opener.Original + closer.Original) % 3 == 0 && (opener.Original % 3 != 0 || closer.Original % 3 != 0));
        }

        // ---- links, images and footnote references

        private int OpenBracket(int i)
        {
            if (footnotes is not null && MdFootnotes.TryMarker(s, i, context, out var label, out var end))
            {
                var normalized = LithoCharacters.NormalizeReferenceLabel(label, context);
                Append(LeafItem(footnotes.Reference(label, normalized, Span(i + 2, end - 1), Span(i, end), context), i, end));
                return end;
            }

            return PushBracket(i, 1);
        }

        private int Bang(int i)
        {
            if (i + 1 < N && s[i + 1] == '[') return PushBracket(i, 2);
            AddText(i, 1, null);
            return i + 1;
        }

        private int PushBracket(int i, int length)
        {
            var item = new Item { Kind = Kind.Text, Start = i, End = i + length, Active = true, Image = length == 2, Order = order };
            Append(item);
            brackets.Add(item);
            return i + length;
        }

        private int CloseBracket(int i)
        {
            if (brackets.Count == 0)
            {
                AddText(i, 1, null);
                return i + 1;
            }

            var opener = brackets[^1];
            brackets.RemoveAt(brackets.Count - 1);
            if (!opener.Active)
            {
                AddText(i, 1, null);
                return i + 1;
            }

            string url;
            string? title;
            MdLinkSyntax syntax;
            if (InlineLink(i + 1, out var end, out url, out title, out var target))
                syntax = new MdLinkSyntax(MdLinkKind.Inline, null, target);
            else
            {
                // A full reference "[label]" is looked up alone; "[]" or nothing uses the text.
                (end, var fullLabel) = LabelAfter(i + 1);
                var full = fullLabel is not null;
                // Text longer than any label is not copied, so nested brackets stay linear.
                var label = fullLabel ?? (i - opener.End <= 1998 ? s[opener.End..i] : string.Empty);
                var valid = full || LithoCharacters.IsCommonMarkReferenceLabel(label, context);
                if (!valid || !context.References.TryGetValue(LithoCharacters.NormalizeReferenceLabel(label, context), out var reference))
                {
                    Unresolved(opener, i, valid && !full ? label : null);
                    return i + 1;
                }

                url = reference.Url;
                title = string.IsNullOrEmpty(reference.Title) ? null : reference.Title;
                syntax = new MdLinkSyntax(MdLinkKind.ReferenceUse, label, null);
            }

            ProcessEmphasis(opener.Order);
            var link = new Item { Kind = Kind.Link, Start = opener.Start, End = end, Image = opener.Image, Url = url, Title = title, Syntax = syntax, First = opener.Next };
            if (link.First is not null) link.First.Prev = null;
            tail = opener.Prev;
            tail!.Next = null;
            Append(link);
            // Links may not contain links: every earlier '[' (not "![") is spent. Below a spent
            // one all are spent already.
            for (var k = brackets.Count - 1; k >= 0 && !opener.Image; k--)
            {
                if (brackets[k].Image) continue;
                if (!brackets[k].Active) break;
                brackets[k].Active = false;
            }

            return end;
        }

        /// <summary>Failed brackets stay text; with a label they carry it as UnresolvedReference.</summary>
        private void Unresolved(Item opener, int close, string? label)
        {
            if (label is null)
            {
                AddText(close, 1, null);
                return;
            }

            for (var item = opener.Next; item is not null; item = item.Next)
            {
                context.Scan();
                if (item.Kind != Kind.Text || item.Stacked || item.Unresolved is not null)
                {
                    opener.Unresolved = label;
                    AddText(close, 1, null);
                    return;
                }
            }

            var pieces = new List<Piece>();
            for (var item = opener; item is not null; item = item.Next) AddPieces(pieces, item);
            AddPiece(pieces, new Piece(close, 1, null));
            tail = opener.Prev;
            tail!.Next = null;
            Append(new Item { Kind = Kind.Text, Start = opener.Start, End = close + 1, Pieces = pieces, Unresolved = label });
        }

        /// <summary>
        /// After "]": "[label]" with a valid label gives its end and the label; "[]" gives its end; else p.
        /// </summary>
        private (int End, string? Label) LabelAfter(int p)
        {
            if (p >= N || s[p] != '[') return (p, null);
            var r = MdBlockSyntax.LabelClose(s, p);
            context.Scan(r - p);
            if (r >= N || s[r] != ']') return (p, null);
            if (r == p + 1) return (r + 1, null);
            var label = s[(p + 1)..r];
            return LithoCharacters.IsCommonMarkReferenceLabel(label, context) ? (r + 1, label) : (p, null);
        }

        /// <summary>"(destination "title")" at p, destination and title decoded.</summary>
        private bool InlineLink(int p, out int end, out string url, out string? title, out SourceSpan target)
        {
            end = p;
            url = string.Empty;
            title = null;
            target = default;
            if (p >= N || s[p] != '(') return false;
            var q = SkipWhitespace(p + 1);
            var afterDestination = MdBlockSyntax.LinkDestination(s, q, out var from, out var to);
            context.Scan(to - q + 1);
            // An empty bare destination fails below unless a ')' follows at once.
            if (afterDestination < 0) return false;
            q = SkipWhitespace(afterDestination);
            if (q > afterDestination && q < N && s[q] is '"' or '\'' or '(')
            {
                // A title that ran to the end unclosed is remembered: a later one cannot close either.
                if (failures.TryGetValue((s[q], 0), out var failed) && failed <= q + 1) return false;
                var close = MdBlockSyntax.TitleClose(s, q, out var stop);
                context.Scan(stop - q);
                if (stop >= N) failures[(s[q], 0)] = q + 1;
                if (close < 0) return false;
                title = Decode(q + 1, close);
                q = SkipWhitespace(close + 1);
            }

            if (q >= N || s[q] != ')') return false;
            end = q + 1;
            url = Decode(from, to);
            target = to > from ? Span(from, to) : new SourceSpan(map.Global(from), 0);
            return true;
        }

        private int SkipWhitespace(int i)
        {
            while (i < N && s[i] is ' ' or '\t' or '\n') i++;
            return i;
        }

        /// <summary>Local text [from, to) with escapes and entities decoded.</summary>
        private string Decode(int from, int to)
        {
            context.Scan(to - from);
            return MdBlockSyntax.Decode(s[from..to]);
        }

        // ---- autolinks and raw HTML

        private int Angle(int i)
        {
            var end = Autolink(i, out var email);
            if (end > 0)
            {
                var text = s.Substring(i + 1, end - i - 2);
                Append(LeafItem(new LithoAutolink(email ? "mailto:" + text : text, text, Span(i, end)) { Projection = Local(text, i + 1, text.Length, false) }, i, end));
                return end;
            }

            end = Html(i);
            if (end > 0)
            {
                Append(LeafItem(new LithoHtmlInline(s[i..end], Span(i, end)), i, end));
                return end;
            }

            AddText(i, 1, null);
            return i + 1;
        }

        /// <summary>The end of a URI or e-mail autolink at i, or -1.</summary>
        private int Autolink(int i, out bool email)
        {
            email = false;
            var k = i + 1;
            // scheme ":" then no space, control character, '<' or '>'.
            while (k < N && k - i <= 33 && (LithoCharacters.IsAsciiLetterOrDigit(s[k]) || k > i + 1 && s[k] is '+' or '.' or '-')) k++;
            if (k - i - 1 is >= 2 and <= 32 && LithoCharacters.IsAsciiLetter(s[i + 1]) && k < N && s[k] == ':')
            {
                var r = k + 1;
                while (r < N && s[r] > ' ' && s[r] is not ('<' or '>' or '\x7f')) r++;
                context.Scan(r - i);
                return r < N && s[r] == '>' ? r + 1 : -1;
            }

            k = i + 1;
            while (k < N && (LithoCharacters.IsAsciiLetterOrDigit(s[k]) || ".!#$%&'*+/=?^_`{|}~-".Contains(s[k]))) k++;
            context.Scan(k - i);
            if (k == i + 1 || k >= N || s[k] != '@') return -1;
            // Domain labels: letters, digits and '-', 1 to 63 long, not starting or ending with '-'.
            while (true)
            {
                var start = ++k;
                while (k < N && k - start < 64 && (LithoCharacters.IsAsciiLetterOrDigit(s[k]) || s[k] == '-')) k++;
                context.Scan(k - start + 1);
                if (k == start || k - start > 63 || s[start] == '-' || s[k - 1] == '-') return -1;
                if (k >= N || s[k] != '.') break;
            }

            email = true;
            return k < N && s[k] == '>' ? k + 1 : -1;
        }

        /// <summary>The end of an open tag, closing tag, comment, processing instruction, declaration or CDATA at i, or -1.</summary>
        private int Html(int i)
        {
            if (i + 1 >= N) return -1;
            if (LithoCharacters.IsAsciiLetter(s[i + 1]))
            {
                var k = MdBlockSyntax.TagName(s, i + 1, N);
                context.Scan(k - i);
                while (true)
                {
                    var w = SkipWhitespace(k);
                    if (w == k || w >= N || !(LithoCharacters.IsAsciiLetter(s[w]) || s[w] is '_' or ':'))
                    {
                        k = w;
                        break;
                    }

                    k = w + 1;
                    while (k < N && (LithoCharacters.IsAsciiLetterOrDigit(s[k]) || s[k] is '_' or '.' or ':' or '-')) k++;
                    context.Scan(k - w);
                    w = SkipWhitespace(k);
                    if (w >= N || s[w] != '=') continue;
                    w = SkipWhitespace(w + 1);
                    if (w >= N) return -1;
                    if (s[w] is '"' or '\'')
                    {
                        var close = Find(s[w] == '"' ? "\"" : "'", w + 1);
                        if (close < 0) return -1;
                        k = close + 1;
                    }
                    else
                    {
                        k = w;
                        while (k < N && s[k] is not (' ' or '\t' or '\n' or '"' or '\'' or '=' or '<' or '>' or '`')) k++;
                        context.Scan(k - w);
                        if (k == w) return -1;
                    }
                }

                if (k < N && s[k] == '/') k++;
                return k < N && s[k] == '>' ? k + 1 : -1;
            }

            if (s[i + 1] == '/')
            {
                if (i + 2 >= N || !LithoCharacters.IsAsciiLetter(s[i + 2])) return -1;
                var k = MdBlockSyntax.TagName(s, i + 2, N);
                context.Scan(k - i);
                k = SkipWhitespace(k);
                return k < N && s[k] == '>' ? k + 1 : -1;
            }

            if (At(i, "<!--"))
            {
                if (At(i + 4, ">")) return i + 5;
                if (At(i + 4, "->")) return i + 6;
                return End(Find("-->", i + 4), 3);
            }

            if (s[i + 1] == '?') return End(Find("?>", i + 2), 2);
            if (At(i, "<![CDATA[")) return End(Find("]]>", i + 9), 3);
            if (s[i + 1] == '!' && i + 2 < N && LithoCharacters.IsAsciiLetter(s[i + 2])) return End(Find(">", i + 2), 1);
            return -1;

            static int End(int found, int length) => found < 0 ? -1 : found + length;
        }

        private bool At(int i, string text) => MdBlockSyntax.StartsWith(s, i, N, text);

        /// <summary>IndexOf with the last answer per term kept, so rescans stay linear.</summary>
        private int Find(string term, int from)
        {
            if (finds.TryGetValue(term, out var cached) && from >= cached.From && (cached.Found < 0 || from <= cached.Found)) return cached.Found;
            var found = from > N ? -1 : s.IndexOf(term, from, StringComparison.Ordinal);
            context.Scan((found < 0 ? N : found) - from + 1);
            finds[term] = (from, found);
            return found;
        }

        // ---- output

        /// <summary>Turns the working list into inlines, merging adjacent plain text.</summary>
        private List<LithoInline> Build(Item? first, int depth)
        {
            var result = new List<LithoInline>();
            var pieces = new List<Piece>();
            int start = 0, end = 0;
            for (var item = first; item is not null; item = item.Next)
            {
                context.Scan();
                if (item.Kind == Kind.Text && item.Unresolved is null)
                {
                    if (pieces.Count == 0) start = item.Start;
                    end = item.End;
                    AddPieces(pieces, item);
                    continue;
                }

                Flush();
                if (item.Kind == Kind.Text)
                {
                    var own = new List<Piece>();
                    AddPieces(own, item);
                    Add(Text(own, item.Start, item.End) with { UnresolvedReference = item.Unresolved });
                    continue;
                }

                if (item.Kind != Kind.Leaf) context.Nest(depth);
                Add(item.Kind switch
                {
                    Kind.Leaf => item.Leaf!,
                    Kind.Emphasis => new LithoEmphasis(item.Level, Build(item.First, depth + 1), Span(item.Start, item.End)),
                    Kind.Strike => new LithoStrike(Build(item.First, depth + 1), Span(item.Start, item.End)),
                    _ => new LithoLink(Build(item.First, depth + 1), item.Url, item.Title, item.Image, Span(item.Start, item.End)) { LinkSyntax = item.Syntax },
                });
            }

            Flush();
            return result;

            void Add(LithoInline inline)
            {
                context.Emit();
                result.Add(inline);
            }

            void Flush()
            {
                if (pieces.Count == 0) return;
                Add(Text(pieces, start, end));
                pieces = [];
            }
        }

        private LithoText Text(List<Piece> pieces, int start, int end)
        {
            var parts = new List<MdTextProjection>(pieces.Count);
            foreach (var piece in pieces)
                parts.Add(Local(piece.Decoded ?? s.Substring(piece.From, piece.Length), piece.From, piece.Length, piece.Decoded is not null));
            var projection = MdSourceMapping.Join(parts);
            return new LithoText(projection.Text, Span(start, end)) { Projection = projection };
        }
    }
}
