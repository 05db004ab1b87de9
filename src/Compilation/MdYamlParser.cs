/*
 * Parses YAML front matter, given as a string or as UTF-8 bytes, into one syntax tree plus
 * diagnostics. Oversized input, bad encoding, limits and cancellation become a document with a
 * null root or a halted tree, not an exception. Parse and ParseUtf8 check size and encoding. Run
 * then checks the UTF-16 length, the UTF-8 byte count and unpaired surrogates before it creates a
 * Parser. The Parser is a recursive-descent scanner that shares one cursor (pos, lineStart): each
 * node method starts at the cursor and leaves it after its node, and callers depend on that
 * position. Every scanned unit is charged to a budget. Node, nesting and scalar limits halt the
 * parse, after which each open method returns what it has built. Text assembles scalar values and
 * records how each decoded piece maps back to raw offsets.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using D = Velbenia.Compilation.MdYamlDiagnosticKind;

namespace Velbenia.Compilation;

/// <summary>
/// Parses one document of the native-yaml/1 front-matter subset. Spans are UTF-16 offsets into the
/// input string. A scalar's span covers every raw character its value comes from (quotes, block
/// header and kept line breaks included); a collection's span runs from its first character to the
/// end of its last child; an empty value is a zero-length null scalar where the value would begin.
/// Collections carry an empty projection. Nesting depth counts collections only.
/// </summary>
internal static partial class MdYamlParser
{
    /// <summary>
    /// A shared empty projection with no segments, given to every collection and empty scalar.
    /// </summary>
    private static readonly MdTextProjection NoText = MdTextProjection.CreateOwned("", []);

    /// <summary>
    /// Block is a node standing on its own, Value is the text after a key's ':' on the same line,
    /// and Key is a candidate mapping key.
    /// </summary>
    private enum Ctx { Block, Value, Key }

    internal static MdYamlDocument Parse(string rawText, MdYamlOptions? options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(rawText);
        // A null options object means defaults. The original bytes stay null, which tells Run to
        // measure the UTF-8 byte count itself.
        return Run(rawText, null, options ?? new MdYamlOptions(), cancellationToken);
    }

    internal static MdYamlDocument ParseUtf8(byte[] rawUtf8, MdYamlOptions? options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(rawUtf8);
        options ??= new MdYamlOptions();
        // Clone gives the document its own array, so later changes to the caller's bytes don't
        // reach it.
        var original = (byte[])rawUtf8.Clone();
        if (cancellationToken.IsCancellationRequested) return Canceled("", original, options);
        // Too many bytes are not decoded at all, so RawText stays empty.
        if (original.Length > options.MaxInputBytes)
            return Failed("", original, options, D.InputLimit, "inputBytes", $"The input is longer than {options.MaxInputBytes} UTF-8 bytes.", 0, 0);
        // UTF-16 never needs more units than UTF-8 has bytes.
        var chars = new char[original.Length];
        // With replaceInvalidSequences false, decoding stops at the first bad byte and reports the
        // bytes read and units written so far. For the bytes 61 62 FF, read and written are both
        // 2, so the diagnostic covers offset 2.
        if (Utf8.ToUtf16(original, chars, out var read, out var written, replaceInvalidSequences: false) != OperationStatus.Done)
        {
            // RawText is the lenient decoding, where bad bytes become U+FFFD. The valid prefix
            // decodes alike both ways, so its UTF-16 length `written` is the offset of the first
            // bad byte's replacement character, and the diagnostic spans that one character.
            var lenient = Encoding.UTF8.GetString(original);
            return Failed(lenient, original, options, D.Encoding, "invalidUtf8", $"Byte {read} is not valid UTF-8.", written, 1);
        }
        // A multi-byte sequence yields fewer UTF-16 units than bytes, so only the first written
        // units become the text.
        return Run(new string(chars, 0, written), original, options, cancellationToken);
    }

    private static MdYamlDocument Run(string text, byte[]? original, MdYamlOptions options, CancellationToken cancellationToken)
    {
        try
        {
            // Parse reaches Run with no earlier cancellation check, so the token is polled here
            // first.
            cancellationToken.ThrowIfCancellationRequested();
            // The diagnostic sits at offset MaxInputUtf16, where the allowed text ends.
            if (text.Length > options.MaxInputUtf16)
                return Failed(text, original, options, D.InputLimit, "inputUtf16", $"The input is longer than {options.MaxInputUtf16} UTF-16 units.", options.MaxInputUtf16, 0);
            // ParseUtf8 has already checked the byte length, so only string input is measured
            // here. A string can pass the UTF-16 limit yet exceed the byte limit, because one
            // UTF-16 unit can need up to three UTF-8 bytes.
            if (original is null && Encoding.UTF8.GetByteCount(text) > options.MaxInputBytes)
                return Failed(text, original, options, D.InputLimit, "inputBytes", $"The input is longer than {options.MaxInputBytes} UTF-8 bytes.", 0, 0);
            // bad is the offset of the first unpaired surrogate, or negative when there is none,
            // so the Parser only ever runs on text without unpaired surrogates.
            var bad = MdHash.InvalidUnicode(text, cancellationToken);
            if (bad >= 0)
                return Failed(text, original, options, D.Encoding, "unpairedSurrogate", "The text has an unpaired surrogate.", bad, 1);
            // Each call gets its own Parser, so the cursor, counters and diagnostics are never
            // shared between parses.
            var parser = new Parser(text, options, cancellationToken);
            var root = parser.ParseDocument();
            return new MdYamlDocument(text, original, options, root, parser.Diagnostics);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter lets through only cancellation from this token; an
            // OperationCanceledException from another source propagates.
            return Canceled(text, original, options);
        }
    }

    private static MdYamlDocument Canceled(string text, byte[]? original, MdYamlOptions options) =>
        Failed(text, original, options, D.Canceled, "canceled", "Parsing was canceled.", 0, 0);

    /// <summary>
    /// Every early failure has a null root and exactly one diagnostic at the given range.
    /// </summary>
    private static MdYamlDocument Failed(string text, byte[]? original, MdYamlOptions options, D kind, string reason, string message, int at, int length) =>
        new(text, original, options, null, [new MdYamlDiagnostic(kind, reason, message, new MdRawRange(at, length))]);

    // YAML 1.2 core schema.
    [GeneratedRegex(@"\A(?:[-+]?[0-9]+|0o[0-7]+|0x[0-9a-fA-F]+)\z", RegexOptions.CultureInvariant)]
    private static partial Regex IntegerPattern();

    /// <summary>
    /// Resolve tries integers first, so "12" never reaches this pattern. Forms such as "1.", ".5",
    /// "1e3", "-.inf" and ".NaN" match here.
    /// </summary>
    [GeneratedRegex(@"\A(?:[-+]?(?:\.[0-9]+|[0-9]+(?:\.[0-9]*)?)(?:[eE][-+]?[0-9]+)?|[-+]?\.(?:inf|Inf|INF)|\.(?:nan|NaN|NAN))\z", RegexOptions.CultureInvariant)]
    private static partial Regex FloatPattern();

    /// <summary>
    /// Only plain scalars are resolved. Each listed spelling is matched exactly, so "tRue" stays a
    /// String. For example, "0x1F" is an Integer, "1.5e3" a Float, "~" a Null and "yes" a String.
    /// </summary>
    private static MdYamlScalarKind Resolve(string value) => value switch
    {
        "" or "~" or "null" or "Null" or "NULL" => MdYamlScalarKind.Null,
        "true" or "True" or "TRUE" or "false" or "False" or "FALSE" => MdYamlScalarKind.Boolean,
        _ when IntegerPattern().IsMatch(value) => MdYamlScalarKind.Integer,
        _ when FloatPattern().IsMatch(value) => MdYamlScalarKind.Float,
        _ => MdYamlScalarKind.String,
    };

    /// <summary>
    /// These characters end a plain scalar inside flow brackets and separate or close flow entries.
    /// </summary>
    private static bool IsFlowIndicator(char c) => c is ',' or '[' or ']' or '{' or '}';

    /// <summary>
    /// nodes counts every node against MaxNodes, and depth counts open collections against
    /// MaxNestingDepth. flowLevel is how many flow brackets are open, and flowParent is the block
    /// indent around the outermost one.
    /// </summary>
    private sealed class Parser(string text, MdYamlOptions options, CancellationToken cancellationToken)
    {
        internal readonly List<MdYamlDiagnostic> Diagnostics = [];
        private readonly string s = text;
        private readonly MdYamlOptions o = options;
        // pos is the cursor and lineStart the start of its line. Scanners that look past a line
        // break and find that the next line is not theirs move back to that break.
        private int pos, lineStart, nodes, depth, flowLevel, flowParent;
        /// <summary>
        /// scan counts charged units over the whole parse; nextPoll is the scan count at which
        /// cancellation is next checked.
        /// </summary>
        private long scan, nextPoll;
        /// <summary>
        /// Once set by Halt it is never cleared, and every loop and node method stops on it.
        /// </summary>
        private bool halted;

        private int Column => pos - lineStart;
        /// <summary>
        /// Returns '\0' past the end, so lookahead needs no bounds check.
        /// </summary>
        private char C(int i) => i < s.Length ? s[i] : '\0';
        /// <summary>
        /// The end of the text counts as blank, so a "-" as the last character is still a dash.
        /// </summary>
        private bool IsBlankOrEnd(int i) => i >= s.Length || s[i] is ' ' or '\t' or '\n' or '\r';
        private bool AtLineEnd() => pos >= s.Length || s[pos] is '\n' or '\r';
        private bool IsDash() => pos < s.Length && s[pos] == '-' && IsBlankOrEnd(pos + 1);

        /// <summary>
        /// A marker only counts at column 0 when a blank or the end follows it, so "---x" is
        /// ordinary text.
        /// </summary>
        private bool Marker() => pos == lineStart && pos + 3 <= s.Length
            && s.AsSpan(pos, 3) is "---" or "..." && IsBlankOrEnd(pos + 3);

        /// <summary>
        /// Steps over exactly one break; a CRLF counts as one break of two units.
        /// </summary>
        private void NewLine()
        {
            pos += BreakLength(pos);
            lineStart = pos;
        }

        private int BreakLength(int at) => s[at] == '\r' && C(at + 1) == '\n' ? 2 : 1;

        /// <summary>
        /// Returns the offset of the next CR or LF, or the text length, and charges the units in
        /// between; it does not move the cursor.
        /// </summary>
        private int LineEnd(int from)
        {
            var found = s.AsSpan(from).IndexOfAny('\n', '\r');
            var end = found < 0 ? s.Length : from + found;
            Charge(end - from);
            return end;
        }

        /// <summary>Counts scanned characters; also the one place that polls cancellation.</summary>
        private bool Charge(int units)
        {
            scan += units;
            if (scan >= nextPoll)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // nextPoll starts at 0, so the first charge polls; after that the token is polled
                // only once every 4096 charged units.
                nextPoll = scan + 4096;
            }
            // Only the first halt is recorded, because Error stops adding once halted is set.
            // Math.Min keeps the offset inside the text.
            if (scan > o.MaxScanUnits) Halt(D.ScanLimit, "scanLimit", $"Parsing needed more than {o.MaxScanUnits} scan units.", Math.Min(pos, s.Length));
            // Callers loop while this is true, so they stop on the very charge that halts.
            return !halted;
        }

        /// <summary>Once a limit has stopped the parse, later faults are not reported.</summary>
        private void Error(D kind, string reason, string message, int at, int length)
        {
            if (!halted) Diagnostics.Add(new MdYamlDiagnostic(kind, reason, message, new MdRawRange(at, length)));
        }

        /// <summary>A limit stops the whole parse; every open node then returns what it has.</summary>
        private void Halt(D kind, string reason, string message, int at)
        {
            // The diagnostic must be added before halted is set, or Error would drop the limit's
            // own message.
            Error(kind, reason, message, at, 0);
            halted = true;
        }

        private bool Enter()
        {
            if (halted) return false;
            // Every scalar, empty value and collection counts once; the node that exceeds MaxNodes
            // is not built.
            if (++nodes <= o.MaxNodes) return true;
            Halt(D.NodeLimit, "nodeLimit", $"The document has more than {o.MaxNodes} nodes.", pos);
            return false;
        }

        private bool Open()
        {
            if (!Enter()) return false;
            if (++depth <= o.MaxNestingDepth) return true;
            // The increment is undone here because this path never reaches the depth-- in the
            // collection methods.
            depth--;
            Halt(D.NestingLimit, "nestingLimit", $"Collections nest deeper than {o.MaxNestingDepth}.", pos);
            return false;
        }

        /// <summary>
        /// Returns null once the parse is halted or over the node limit, and every caller takes
        /// null as the signal to stop.
        /// </summary>
        private MdYamlSyntaxNode? Empty(int at, bool complete = true) => Enter()
            ? new(MdYamlKind.Scalar, new MdRawRange(at, 0), MdYamlScalarStyle.Plain, MdYamlScalarKind.Null, NoText, [], [], complete)
            : null;

        private MdYamlSyntaxNode Scalar(int start, int end, MdYamlScalarStyle style, Text value, bool complete)
        {
            var projection = value.Done();
            // Quoted and block scalars are always String, so a quoted "123" never becomes an
            // Integer.
            var kind = style == MdYamlScalarStyle.Plain ? Resolve(projection.Text) : MdYamlScalarKind.String;
            // A scalar finished after a halt is marked incomplete even if its own syntax was
            // whole.
            return new(MdYamlKind.Scalar, new MdRawRange(start, end - start), style, kind, projection, [], [], complete && !halted);
        }

        /// <summary>
        /// Block mappings pass only entries and block sequences only children; a null list becomes
        /// an empty one.
        /// </summary>
        private MdYamlSyntaxNode Collection(MdYamlKind kind, int start, int end, List<MdYamlSyntaxNode>? children,
            List<MdYamlEntry>? entries, bool complete) =>
            new(kind, new MdRawRange(start, end - start), MdYamlScalarStyle.None, MdYamlScalarKind.None, NoText,
                children ?? [], entries ?? [], complete && !halted);

        /// <summary>Skips spaces, tabs and comments, and line breaks when <paramref name="lines"/> is set.</summary>
        private void SkipSpace(bool lines)
        {
            // '#' starts a comment only at a line start or after a space or tab, so "a#b" stays
            // text.
            while (pos < s.Length && Charge(1))
            {
                var c = s[pos];
                if (c is ' ' or '\t') pos++;
                else if (c == '#' && (pos == lineStart || s[pos - 1] is ' ' or '\t')) pos = LineEnd(pos);
                else if (lines && c is '\n' or '\r') NewLine();
                else break;
            }
        }

        /// <summary>
        /// Moves to the next content and returns its column, or -1 at the end, at a document marker
        /// or once halted. Lines indented with tabs are reported and skipped.
        /// </summary>
        private int NextIndent()
        {
            while (true)
            {
                SkipSpace(true);
                if (halted || pos >= s.Length || Marker()) return -1;
                // Any tab before the content counts, even one that follows spaces.
                var tab = s.AsSpan(lineStart, pos - lineStart).IndexOf('\t');
                if (tab < 0) return Column;
                Error(D.Indentation, "tabIndentation", "Tabs cannot indent block content.", lineStart + tab, 1);
                // The whole tab-indented line is skipped and the loop moves on to the next line.
                pos = LineEnd(pos);
            }
        }

        /// <summary>After an inline value only spaces and a comment may end the line.</summary>
        private void EndLine()
        {
            SkipSpace(false);
            // An empty or blank prefix means the cursor already sits at the start of a later line,
            // as after a block scalar, so nothing is left on the value's line to check.
            if (AtLineEnd() || s.AsSpan(lineStart, pos - lineStart).IsWhiteSpace()) return;
            var end = LineEnd(pos);
            Error(D.Syntax, "unexpectedContent", "Unexpected text after a value.", pos, end - pos);
            pos = end;
        }

        internal MdYamlSyntaxNode? ParseDocument()
        {
            // Starting the cursor and line start after a byte order mark makes the first line's
            // columns count from the character after it.
            if (s.StartsWith('\uFEFF')) pos = lineStart = 1;
            // Lines at column 0 that start with '%' are reported and skipped. At the end of the
            // text NextIndent returns -1, so s[pos] is never read out of range.
            while (NextIndent() == 0 && s[pos] == '%')
            {
                var end = LineEnd(pos);
                Error(D.Unsupported, "directive", "YAML directives are not supported.", pos, end - pos);
                pos = end;
            }
            // Only a "---" start marker is skipped; content after it on the same line then parses
            // as the root.
            if (Marker() && s[pos] == '-') pos += 3;
            MdYamlSyntaxNode? root = null;
            // Parent -1 lets content at any column, including 0, be the root.
            if (NextIndent() >= 0) root = ParseNodeAt(-1, Ctx.Block);
            // Trailing spaces and comments are skipped, so only real leftovers are judged below.
            NextIndent();
            if (halted || pos >= s.Length) return root;
            // After an "..." end marker only blank lines and comments may follow.
            var ended = Marker() && s[pos] == '.';
            if (ended)
            {
                pos += 3;
                SkipSpace(true);
                if (pos >= s.Length) return root;
            }
            // A second "---", or anything after "...", counts as a second document. For example,
            // in "a: 1\n---\nb: 2" the multipleDocuments span runs from the second marker to the
            // end.
            if (ended || Marker())
                Error(D.Unsupported, "multipleDocuments", "Only one YAML document is supported.", pos, s.Length - pos);
            else
                Error(D.Syntax, "unexpectedContent", "Unexpected text after the document's root node.", pos, LineEnd(pos) - pos);
            return root;
        }

        /// <summary>A value on the lines below its key or dash, or an empty one.</summary>
        private MdYamlSyntaxNode? ParseIndentedNode(int parent, int at, bool sequenceAtParent)
        {
            var indent = NextIndent();
            // A deeper line holds the value. When sequenceAtParent is set, a dash at the parent's
            // own column also counts, so "key:\n- a" gives key a sequence. Otherwise the value is
            // an empty null at the offset just after the ':' or '-'.
            return indent > parent || sequenceAtParent && indent == parent && IsDash() ? ParseNodeAt(parent, Ctx.Block) : Empty(at);
        }

        /// <summary>
        /// Parses the node at the cursor. Block context may open a block collection; a value after
        /// "key:" may not and must end its line; a key stays on one line and is left before its ':'.
        /// </summary>
        private MdYamlSyntaxNode? ParseNodeAt(int parent, Ctx ctx)
        {
            // col is the node's column, and it becomes the indent of a mapping if this node turns
            // out to be a key.
            var col = Column;
            while (true)
            {
                // Properties are skipped first. A line that holds only properties falls through to
                // the lines below it.
                SkipProperties();
                if (halted) return null;
                if (!AtLineEnd()) break;
                var at = pos;
                // A key never continues onto another line, so only the Block and Value contexts
                // look below.
                var indent = ctx == Ctx.Key ? -1 : NextIndent();
                // This is the same rule as ParseIndentedNode. On moving down, the node parses as
                // Block at its new column, so "key: &a\n  x: 1" still yields a nested mapping.
                if (!(indent > parent || ctx == Ctx.Value && indent == parent && IsDash())) return Empty(at);
                (col, ctx) = (indent, Ctx.Block);
            }
            var start = pos;
            var c = s[pos];
            // Only Block context may open a sequence, so "key: - a" is reported as misplaced.
            if (c == '-' && IsBlankOrEnd(pos + 1))
                return ctx == Ctx.Block ? ParseSequence(col) : Bad(D.Syntax, "misplacedSequence", "A block sequence cannot start here.");
            // A block scalar gets the parent indent, against which it measures its content lines.
            if (c is '|' or '>')
                return ctx == Ctx.Key ? Bad(D.Syntax, "misplacedBlockScalar", "A block scalar cannot be a key.") : ParseBlockScalar(parent);
            if (c == '?' && IsBlankOrEnd(pos + 1))
                return Bad(D.Unsupported, "complexKey", "Explicit '?' keys are not supported.");
            if (c == ':' && IsBlankOrEnd(pos + 1))
                return Bad(D.Syntax, "missingKey", "A mapping value has no key.");
            if (c is '%' or '@' or '`' or ',' or ']' or '}')
                return Bad(D.Syntax, "unexpectedCharacter", $"A plain scalar cannot start with '{c}'.");
            // Keys use int.MaxValue as their fold limit, so no line can continue them; values fold
            // against the parent indent.
            var node = c is '[' or '{' ? ParseFlow(parent)
                : c is '"' or '\'' ? ParseQuoted(parent)
                : ParsePlain(ctx == Ctx.Key ? int.MaxValue : parent);
            if (node is null || ctx == Ctx.Key) return node;
            // In Block context, a ': ' after the node makes it the first key of a mapping at col.
            // If no colon follows, the cursor goes back to save.
            if (ctx == Ctx.Block)
            {
                var save = pos;
                SkipSpace(false);
                if (C(pos) == ':' && IsBlankOrEnd(pos + 1))
                {
                    // A key that spans lines is still used, and only the diagnostic marks it.
                    if (s.AsSpan(start, node.RawSpan.Length).IndexOfAny('\n', '\r') >= 0)
                        Error(D.Syntax, "multilineKey", "An implicit key must stay on one line.", start, node.RawSpan.Length);
                    return ParseMapping(col, node);
                }
                pos = save;
            }
            // Values and stand-alone block nodes must end their line.
            EndLine();
            return node;
        }

        /// <summary>Reports the rest of the line and stands an incomplete empty node in its place.</summary>
        private MdYamlSyntaxNode? Bad(D kind, string reason, string message)
        {
            // The rest of the line is skipped. The placeholder is incomplete, so NextKey reports
            // no missing colon for it.
            var at = pos;
            pos = LineEnd(pos);
            Error(kind, reason, message, at, pos - at);
            return Empty(at, false);
        }

        /// <summary>Anchors, aliases and tags are reported and skipped; the node they mark still parses.</summary>
        private void SkipProperties()
        {
            while (!halted && pos < s.Length && s[pos] is '&' or '*' or '!')
            {
                var end = pos;
                while (!IsBlankOrEnd(end) && !(flowLevel > 0 && IsFlowIndicator(s[end]))) end++;
                Charge(end - pos);
                var (what, name) = s[pos] == '&' ? ("anchor", "Anchors") : s[pos] == '*' ? ("alias", "Aliases") : ("tag", "Tags");
                Error(D.Unsupported, what, $"{name} are not supported.", pos, end - pos);
                pos = end;
                if (flowLevel > 0) FlowSpace(); else SkipSpace(false);
            }
        }

        private MdYamlSyntaxNode? ParseMapping(int indent, MdYamlSyntaxNode key)
        {
            if (!Open()) return null;
            var entries = new List<MdYamlEntry>();
            // Duplicates are found by their (ScalarKind, Value) pair, so a quoted "1" and a plain
            // 1 differ in kind and do not collide.
            var keys = new HashSet<(MdYamlScalarKind, string)>();
            // The mapping's span starts at its first key, which the caller has already parsed.
            var (start, end, complete) = (key.RawSpan.Start, key.RawSpan.End, true);
            while (true)
            {
                // Steps over the ':' that the key was left before.
                pos++;
                var at = pos;
                SkipSpace(false);
                // A value on the key's line parses in Value context; otherwise it comes from the
                // lines below, where a dash at the mapping's own indent may start it.
                var value = AtLineEnd() ? ParseIndentedNode(indent, at, true) : ParseNodeAt(indent, Ctx.Value);
                // Null means the parse halted, and the pending key is dropped without an entry.
                if (value is null) break;
                CheckKey(keys, key);
                entries.Add(new MdYamlEntry(key, value));
                // For "a:" the empty value sits at offset 2, so the mapping ends just after the
                // colon rather than before it.
                end = Math.Max(at, value.RawSpan.End);
                if (halted) break;
                var next = NextKey(indent, ref complete);
                if (next is null) break;
                key = next;
            }
            // This pairs with the increment in Open.
            depth--;
            return Collection(MdYamlKind.Mapping, start, end, null, entries, complete);
        }

        /// <summary>Finds the next key of the mapping at <paramref name="indent"/>, left before its ':'.</summary>
        private MdYamlSyntaxNode? NextKey(int indent, ref bool complete)
        {
            while (true)
            {
                var column = NextIndent();
                // A shallower line ends the mapping and is left for an outer block.
                if (column < indent) return null;
                if (column == indent)
                {
                    var key = ParseNodeAt(indent, Ctx.Key);
                    if (key is null) return null;
                    SkipSpace(false);
                    if (C(pos) == ':' && IsBlankOrEnd(pos + 1)) return key;
                    if (key.IsComplete) Error(D.Syntax, "missingColon", "Expected ':' after a mapping key.", key.RawSpan.Start, key.RawSpan.Length);
                }
                else Error(D.Indentation, "badIndentation", "This line is indented deeper than its block.", pos, LineEnd(pos) - pos);
                // A deeper line, or a key with no ':', makes the mapping incomplete, and that line
                // is skipped.
                complete = false;
                pos = LineEnd(pos);
            }
        }

        private void CheckKey(HashSet<(MdYamlScalarKind, string)> keys, MdYamlSyntaxNode key)
        {
            if (key.Kind == MdYamlKind.Scalar && !keys.Add((key.ScalarKind, key.Value)))
                Error(D.DuplicateKey, "duplicateKey", "This key is already used in the mapping.", key.RawSpan.Start, key.RawSpan.Length);
        }

        private MdYamlSyntaxNode? ParseSequence(int indent)
        {
            if (!Open()) return null;
            var items = new List<MdYamlSyntaxNode>();
            // end starts just past the dash, so a lone "-" spans one character.
            var (start, end, complete) = (pos, pos + 1, true);
            while (true)
            {
                pos++;
                var at = pos;
                SkipSpace(false);
                // Items on the dash's line parse as Block, so "- a: 1" holds a mapping whose
                // indent is the column of 'a'.
                var item = AtLineEnd() ? ParseIndentedNode(indent, at, false) : ParseNodeAt(indent, Ctx.Block);
                if (item is null) break;
                items.Add(item);
                end = Math.Max(at, item.RawSpan.End);
                // NextDash moves to the next dash at the same column or ends the sequence.
                if (halted || !NextDash(indent, ref complete)) break;
            }
            depth--;
            return Collection(MdYamlKind.Sequence, start, end, items, null, complete);
        }

        private bool NextDash(int indent, ref bool complete)
        {
            while (true)
            {
                var column = NextIndent();
                if (column == indent && IsDash()) return true;
                // Shallower content, or content at the sequence's column that is not a dash, ends
                // the sequence.
                if (column <= indent) return false;
                Error(D.Indentation, "badIndentation", "This line is indented deeper than its block.", pos, LineEnd(pos) - pos);
                complete = false;
                pos = LineEnd(pos);
            }
        }

        /// <summary>
        /// Skips the break at the cursor and the blank lines after it, and checks that the next line
        /// continues a scalar: indented past <paramref name="limit"/> and no document marker (nor,
        /// for a plain scalar, a comment or an indicator that ends it). If not, the cursor goes back.
        /// </summary>
        private bool FoldLines(Text value, int limit, bool plain, bool escaped)
        {
            // These are saved so that a failed continuation can put the cursor back on the
            // original break.
            var (first, firstLine, breaks) = (pos, lineStart, 0);
            while (pos < s.Length && Charge(1))
            {
                if (s[pos] is '\n' or '\r') { NewLine(); breaks++; }
                else if (s[pos] is ' ' or '\t') pos++;
                else break;
            }
            // A continuation line must be indented past limit. For example, with "key: a\n  b" at
            // indent 0, the column is 2, which is greater than 0, so the value becomes "a b".
            // Plain scalars also stop before a comment or ': ', and inside flow before an
            // indicator.
            if (pos >= s.Length || Column <= limit || Marker() || plain && (s[pos] == '#' || s[pos] == ':' && IsBlankOrEnd(pos + 1)
                || flowLevel > 0 && (IsFlowIndicator(s[pos]) || s[pos] == ':' && IsBlankOrEnd(pos + 1))))
            {
                (pos, lineStart) = (first, firstLine);
                return false;
            }
            // One break folds to a space; with blank lines the first break goes and each further
            // one is a line feed. An escaped break goes in any case.
            for (var (at, index) = (first, 0); at < pos; at++)
            {
                if (s[at] is not ('\n' or '\r')) continue;
                var length = BreakLength(at);
                // The space is Atomic and mapped over the whole break, so a CRLF maps to one
                // space.
                if (breaks == 1 && !escaped) value.Atomic(" ", at, length);
                else if (index > 0) value.Break(at, length);
                index++;
                // Steps past the LF of a CRLF so that it isn't counted again.
                at += length - 1;
            }
            return true;
        }

        private MdYamlSyntaxNode? ParsePlain(int parent)
        {
            if (!Enter()) return null;
            var flow = flowLevel > 0;
            // Inside flow, the fold limit is the block indent around the outermost bracket.
            var limit = flow ? flowParent : parent;
            var value = new Text(this);
            // end is one past the last non-blank character, and endLine is the start of the line
            // holding it.
            var (start, end, endLine) = (pos, pos, lineStart);
            while (true)
            {
                var from = pos;
                while (pos < s.Length && Charge(1))
                {
                    var c = s[pos];
                    if (c is '\n' or '\r' || c == ':' && (IsBlankOrEnd(pos + 1) || flow && IsFlowIndicator(s[pos + 1]))
                        || c == '#' && pos > from && s[pos - 1] is ' ' or '\t' || flow && IsFlowIndicator(c)) break;
                    pos++;
                    if (c is not (' ' or '\t')) end = pos;
                }
                // Remember the line of the last text so that the cursor can be put back there.
                if (end > from) endLine = lineStart;
                value.Copy(from, Math.Max(end - from, 0));
                if (halted || pos >= s.Length || s[pos] is not ('\n' or '\r') || !FoldLines(value, limit, true, false)) break;
            }
            (pos, lineStart) = (end, endLine);
            // The cursor was moved back to just after the last non-blank character, which leaves
            // trailing spaces and any peeked line breaks for the caller.
            return Scalar(start, end, MdYamlScalarStyle.Plain, value, true);
        }

        private MdYamlSyntaxNode? ParseQuoted(int parent)
        {
            if (!Enter()) return null;
            var limit = flowLevel > 0 ? flowParent : parent;
            var quote = s[pos];
            // start is the opening quote, and the span runs to just past the closing quote.
            var start = pos++;
            var value = new Text(this);
            var closed = false;
            while (pos < s.Length && Charge(1))
            {
                var c = s[pos];
                if (c == quote)
                {
                    // A doubled quote inside single quotes is one literal quote, Atomic over both
                    // characters, so 'it''s' gives it's.
                    if (quote == '\'' && C(pos + 1) == '\'') { value.Atomic("'", pos, 2); pos += 2; continue; }
                    pos++;
                    closed = true;
                    break;
                }
                if (c is ' ' or '\t' or '\n' or '\r')
                {
                    // Spaces before a line break are dropped; others are kept.
                    var from = pos;
                    while (pos < s.Length && s[pos] is ' ' or '\t') pos++;
                    // Whitespace followed by more text on the same line is copied unchanged.
                    if (!AtLineEnd()) { value.Copy(from, pos - from); continue; }
                    // A break folds. If the next line cannot continue the scalar (end of text, a
                    // marker, or an indent at or below limit), the scalar stops unclosed.
                    if (pos >= s.Length || !FoldLines(value, limit, false, false)) break;
                }
                else if (c == '\\' && quote == '"')
                {
                    // A backslash before a break makes FoldLines drop the first break, so "a\
                    // followed by a break and "  b" gives "ab"; any further blank-line breaks are
                    // kept.
                    if (pos + 1 < s.Length && s[pos + 1] is '\n' or '\r')
                    {
                        pos++;
                        if (!FoldLines(value, limit, false, true)) break;
                    }
                    else Escape(value);
                }
                else value.Copy(pos++, 1);
            }
            // The error is skipped after a halt, since the halt may be what cut the scalar short.
            if (!closed && !halted)
                Error(D.Syntax, "unclosedQuote", "The quoted scalar is not closed.", start, 1);
            // An unclosed scalar still returns its text, but it is marked incomplete.
            return Scalar(start, pos, quote == '"' ? MdYamlScalarStyle.DoubleQuoted : MdYamlScalarStyle.SingleQuoted, value, closed);
        }

        private void Escape(Text value)
        {
            var e = C(pos + 1);
            var simple = e switch
            {
                '0' => "\0", 'a' => "\a", 'b' => "\b", 't' or '\t' => "\t", 'n' => "\n", 'v' => "\v", 'f' => "\f",
                'r' => "\r", 'e' => "\x1B", ' ' => " ", '"' => "\"", '/' => "/", '\\' => "\\", 'N' => "\u0085",
                '_' => "\u00A0", 'L' => "\u2028", 'P' => "\u2029", _ => null,
            };
            // Each simple escape maps its two raw characters, Atomic, to the decoded text, for
            // example backslash n to a line feed.
            if (simple is not null && pos + 1 < s.Length)
            {
                value.Atomic(simple, pos, 2);
                pos += 2;
                return;
            }
            var digits = e switch { 'x' => 2, 'u' => 4, 'U' => 8, _ => 0 };
            if (digits > 0 && pos + 2 + digits <= s.Length
                && uint.TryParse(s.AsSpan(pos + 2, digits), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var code)
                && code <= 0x10FFFF && code is < 0xD800 or > 0xDFFF)
            {
                // The hex digits are charged here; the loop in ParseQuoted charges one unit per
                // step.
                Charge(digits);
                value.Atomic(char.ConvertFromUtf32((int)code), pos, 2 + digits);
                pos += 2 + digits;
                return;
            }
            // An invalid escape adds no text. Its characters are skipped, and Math.Min keeps the
            // span inside the text when the backslash is last.
            var length = Math.Min(2, s.Length - pos);
            Error(D.Syntax, "invalidEscape", "This escape sequence is not valid.", pos, length);
            pos += length;
        }

        private MdYamlSyntaxNode? ParseBlockScalar(int parent)
        {
            if (!Enter()) return null;
            var start = pos;
            // '>' is folded and '|' is literal.
            var folded = s[pos++] == '>';
            // chomp is -1 for strip, 0 for clip and 1 for keep. An indent of 0 means it is
            // detected from the first text line. An explicit digit n gives max(parent, 0) + n, so
            // "|2" under a key at column 0 puts content at column 2.
            var (chomp, indent, complete) = (0, 0, true);
            // The indicators may come in either order, at most one of each, so "|-2" and "|2-"
            // mean the same.
            for (var i = 0; i < 2 && pos < s.Length; i++)
            {
                if (chomp == 0 && s[pos] is '-' or '+') chomp = s[pos++] == '-' ? -1 : 1;
                else if (indent == 0 && s[pos] is >= '1' and <= '9') indent = Math.Max(parent, 0) + s[pos++] - '0';
                else break;
            }
            SkipSpace(false);
            if (!AtLineEnd())
            {
                Error(D.Syntax, "blockScalarHeader", "Unexpected text after a block scalar indicator.", pos, LineEnd(pos) - pos);
                complete = false;
                pos = LineEnd(pos);
            }
            // end starts at the end of the header line, so an empty scalar spans only its header.
            var end = pos;
            if (pos < s.Length) NewLine();
            var value = new Text(this);
            // Line breaks not yet known to be content: they wait for the next text line or chomping.
            var pending = new List<(int At, int Length)>();
            // hasText records whether any text line was seen, and lastSpaced whether the last one
            // began with extra indentation.
            var (hasText, lastSpaced) = (false, false);
            while (pos < s.Length && !halted)
            {
                var spaces = 0;
                while (pos + spaces < s.Length && s[pos + spaces] == ' ' && (indent == 0 || spaces < indent)) spaces++;
                // The line's leading spaces, up to the content indent, are charged together with
                // one unit for the line.
                if (!Charge(spaces + 1)) break;
                var at = pos + spaces;
                // A line whose indent run reaches a break is blank, and only its break goes to
                // pending. A blank line with more spaces than the indent counts as text.
                if (at < s.Length && s[at] is not ('\n' or '\r'))
                {
                    if (indent == 0)
                    {
                        // The first text line sets the indent and must be deeper than parent, or
                        // the scalar is empty. For example, "key: |\n  a\n  b" gives indent 2 and
                        // the value "a\nb\n".
                        if (spaces <= parent) break;
                        indent = spaces;
                    }
                    // A less indented line or a document marker ends the scalar and is left
                    // unconsumed.
                    if (spaces < indent || Marker()) break;
                    // Folding joins two text lines with a space (or drops the first break before
                    // blank lines) unless either line is more indented.
                    var spaced = s[at] is ' ' or '\t';
                    var fold = folded && hasText && !spaced && !lastSpaced;
                    for (var i = 0; i < pending.Count; i++)
                    {
                        // For example, folding "a\n\nb" gives two pending breaks; the first is
                        // dropped and the second kept, giving "a\nb".
                        if (fold && pending.Count == 1) value.Atomic(" ", pending[i].At, pending[i].Length);
                        else if (!fold || i > 0) value.Break(pending[i].At, pending[i].Length);
                    }
                    pending.Clear();
                    // Tabs and any spaces beyond the indent belong to the line's text.
                    pos = LineEnd(at);
                    value.Copy(at, pos - at);
                    (end, hasText, lastSpaced) = (pos, true, spaced);
                }
                else pos = at;
                if (pos >= s.Length) break;
                // The break after each line waits in pending until the next text line or chomping
                // decides what to do with it.
                pending.Add((pos, BreakLength(pos)));
                NewLine();
            }
            // Clip keeps the break after the last text line, keep keeps all, strip none.
            var kept = chomp > 0 ? pending.Count : chomp == 0 && hasText ? Math.Min(1, pending.Count) : 0;
            // For "|\n a\n\n" there are two pending breaks: clip gives "a\n", keep gives "a\n\n"
            // and strip gives "a".
            for (var i = 0; i < kept; i++)
            {
                value.Break(pending[i].At, pending[i].Length);
                // end grows over each kept break, so the span covers it.
                end = pending[i].At + pending[i].Length;
            }
            // The cursor is left at the start of the line that ended the scalar.
            return Scalar(start, end, folded ? MdYamlScalarStyle.Folded : MdYamlScalarStyle.Literal, value, complete);
        }

        /// <summary>
        /// Skips spaces, comments and line breaks inside a flow collection. False at the end of the
        /// text or before a line indented no deeper than the block around the collection (the cursor
        /// then stays at that line's break), which leaves the collection unclosed.
        /// </summary>
        private bool FlowSpace()
        {
            while (pos < s.Length && Charge(1))
            {
                var c = s[pos];
                if (c is ' ' or '\t') pos++;
                else if (c == '#' && (pos == lineStart || s[pos - 1] is ' ' or '\t')) pos = LineEnd(pos);
                else if (c is '\n' or '\r')
                {
                    var (at, line) = (pos, lineStart);
                    NewLine();
                    while (pos < s.Length && s[pos] is ' ' or '\t') pos++;
                    // After a break inside brackets, the next content must be indented past
                    // flowParent. Blank lines and comment lines are skipped without this check.
                    if (pos < s.Length && s[pos] is not ('\n' or '\r' or '#') && (Column <= flowParent || Marker()))
                    {
                        (pos, lineStart) = (at, line);
                        return false;
                    }
                }
                else return true;
            }
            // Reached at the end of the text or when the scan budget runs out.
            return false;
        }

        private MdYamlSyntaxNode? ParseFlow(int parent)
        {
            if (!Open()) return null;
            // Only the outermost bracket sets flowParent; nested brackets keep the block indent
            // around it.
            if (flowLevel++ == 0) flowParent = parent;
            var start = pos;
            var map = s[pos++] == '{';
            var close = map ? '}' : ']';
            var children = new List<MdYamlSyntaxNode>();
            var entries = new List<MdYamlEntry>();
            var keys = new HashSet<(MdYamlScalarKind, string)>();
            var (end, closed, complete) = (pos, false, true);
            while (FlowSpace())
            {
                var c = s[pos];
                var before = pos;
                // Either closing bracket ends the collection. The wrong one is reported but still
                // consumed, so "[a}" closes the sequence.
                if (c == close || c is ']' or '}')
                {
                    if (c != close)
                    {
                        Error(D.Syntax, "mismatchedBracket", $"Expected '{close}'.", pos, 1);
                        complete = false;
                    }
                    (end, closed) = (++pos, true);
                    break;
                }
                if (c == ',')
                {
                    // A stray ',' is reported and skipped, so "[a,,b]" still gives two items.
                    Error(D.Syntax, "emptyFlowEntry", "A flow collection entry is empty.", pos++, 1);
                    complete = false;
                    continue;
                }
                var node = ParseFlowNode(parent);
                if (node is null) break;
                MdYamlSyntaxNode? value = null;
                // After a quoted or bracketed key the ':' may follow directly, as in JSON.
                if (FlowSpace() && s[pos] == ':' && (IsBlankOrEnd(pos + 1) || IsFlowIndicator(s[pos + 1])
                    || node.Kind != MdYamlKind.Scalar || node.ScalarStyle != MdYamlScalarStyle.Plain))
                {
                    // An empty value is a zero-length null just past the colon, as for a in "{a:,
                    // b: 1}".
                    var at = ++pos;
                    value = FlowSpace() && s[pos] is not (',' or ']' or '}') ? ParseFlowNode(parent) : Empty(at);
                    if (value is null) break;
                }
                // In a mapping, a key with no ':' gets an empty value at the key's end, so "{a}"
                // maps a to null.
                if (map || value is not null)
                {
                    value ??= Empty(node.RawSpan.End);
                    if (value is null) break;
                    var entry = new MdYamlEntry(node, value);
                    if (map)
                    {
                        CheckKey(keys, node);
                        entries.Add(entry);
                    }
                    else if (Enter())
                        // "[a: 1]" is a sequence holding a one-entry mapping.
                        children.Add(Collection(MdYamlKind.Mapping, node.RawSpan.Start, value.RawSpan.End, null, [entry], true));
                    else break;
                    // The implicit one-entry mapping counted as a node through Enter above.
                    end = Math.Max(value.RawSpan.End, node.RawSpan.End);
                }
                else
                {
                    children.Add(node);
                    end = node.RawSpan.End;
                }
                // Between entries, only ',' or the closing bracket may follow.
                if (halted || !FlowSpace()) break;
                if (s[pos] == ',') pos++;
                else if (s[pos] != close)
                {
                    Error(D.Syntax, "missingComma", $"Expected ',' or '{close}'.", pos, 1);
                    complete = false;
                    // If nothing was consumed since this entry began, step one character so the
                    // loop always advances.
                    if (pos == before) pos++;
                }
            }
            // Every exit after Open passes here, including the breaks on null, so both counters
            // stay balanced.
            flowLevel--;
            depth--;
            if (!closed && !halted)
                Error(D.Syntax, map ? "unclosedFlowMapping" : "unclosedFlowSequence",
                    $"The flow {(map ? "mapping" : "sequence")} is not closed.", start, 1);
            // A flow collection is complete only when it was closed and no entry fault occurred.
            return Collection(map ? MdYamlKind.Mapping : MdYamlKind.Sequence, start, end, children, entries, complete && closed);
        }

        private MdYamlSyntaxNode? ParseFlowNode(int parent)
        {
            SkipProperties();
            if (halted) return null;
            // At the end of the text, the node is empty and the caller's FlowSpace ends the loop,
            // which reports the bracket as unclosed.
            if (pos >= s.Length) return Empty(pos);
            var c = s[pos];
            if (c is '[' or '{') return ParseFlow(parent);
            if (c is '"' or '\'') return ParseQuoted(parent);
            // A separator or a bare ':' here means the node is empty; the character is not
            // consumed.
            if (c is ',' or ']' or '}' || c == ':' && (IsBlankOrEnd(pos + 1) || IsFlowIndicator(s[pos + 1]))) return Empty(pos);
            if (c is '|' or '>' or '%' or '@' or '`' || c is '-' or '?' && IsBlankOrEnd(pos + 1))
            {
                Error(c == '?' ? D.Unsupported : D.Syntax, c == '?' ? "complexKey" : "unexpectedCharacter",
                    $"'{c}' cannot start a node inside a flow collection.", pos, 1);
                // The offending character is skipped, and an incomplete empty node stands in its
                // place.
                return Empty(pos++, false);
            }
            // Plain scalars in flow fold against flowParent, which ParsePlain chooses because
            // flowLevel is above 0.
            return ParsePlain(parent);
        }

        /// <summary>
        /// Builds a decoded value and its segments: copied runs are merged into Linear segments,
        /// escapes and folded breaks are Atomic. Past MaxScalarUtf16 it keeps the prefix and halts.
        /// </summary>
        private sealed class Text(Parser parser)
        {
            private readonly StringBuilder builder = new();
            private readonly List<MdSourceSegment> segments = [];
            /// <summary>
            /// runStart is the open run's offset in the built value, runRaw its offset in the raw
            /// text and runLength its length; a length of 0 means no run is open.
            /// </summary>
            private int runStart, runRaw, runLength;

            internal void Copy(int raw, int length)
            {
                length = Room(length, raw);
                if (length == 0) return;
                // A copy that starts where the open run ends in the raw text extends that run, so
                // "ab" copied in two calls becomes one Linear segment.
                if (runLength > 0 && runRaw + runLength == raw) runLength += length;
                else
                {
                    Flush();
                    (runStart, runRaw, runLength) = (builder.Length, raw, length);
                }
                builder.Append(parser.s, raw, length);
            }

            internal void Atomic(string decoded, int raw, int rawLength)
            {
                // An Atomic piece is never cut: if it doesn't fit whole, it is dropped.
                if (Room(decoded.Length, raw) < decoded.Length) return;
                Flush();
                // The decoded range lies in the value and the raw range in the source, and their
                // lengths may differ, as when a two-character escape maps to one character.
                segments.Add(new MdSourceSegment(new MdRawRange(builder.Length, decoded.Length), new MdRawRange(raw, rawLength), MdSegmentKind.Atomic));
                builder.Append(decoded);
            }

            /// <summary>A kept line break: a copy when it is a lone '\n', else Atomic.</summary>
            internal void Break(int raw, int length)
            {
                // A lone LF maps one to one and can join a Linear run; CR and CRLF decode to LF
                // and so become Atomic.
                if (length == 1 && parser.s[raw] == '\n') Copy(raw, 1);
                else Atomic("\n", raw, length);
            }

            internal MdTextProjection Done()
            {
                Flush();
                // The segments are copied into a new collection, and the builder's text becomes
                // the projection's text.
                return MdTextProjection.CreateOwned(builder.ToString(), [.. segments]);
            }

            private int Room(int length, int raw)
            {
                // A copy is cut to the room left, keeping the prefix. For example, with 3 units
                // left and 5 asked for, it keeps 3, and Halt stops the parse.
                var room = parser.o.MaxScalarUtf16 - builder.Length;
                if (length <= room) return length;
                parser.Halt(D.ScalarLimit, "scalarLimit", $"A scalar is longer than {parser.o.MaxScalarUtf16} UTF-16 units.", raw);
                return Math.Max(room, 0);
            }

            private void Flush()
            {
                // Flushed before every Atomic piece and at Done, so segments stay in value order.
                if (runLength > 0)
                    segments.Add(new MdSourceSegment(new MdRawRange(runStart, runLength), new MdRawRange(runRaw, runLength), MdSegmentKind.Linear));
                runLength = 0;
            }
        }
    }
}
