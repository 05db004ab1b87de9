using System.Text;

namespace Velbenia.Compilation;

/// <summary>
/// A link reference definition found in paragraph text. Positions index that text: Start is the
/// '[', End follows the destination or title, Next is the start of the line after it.
/// </summary>
internal readonly record struct MdDefinitionSyntax(
    string Label, int Start, int DestinationStart, int DestinationEnd, string Url, string? Title, int End, int Next);

/// <summary>
/// Line-level recognizers of the block phase. Each reads one line of the body from a start index
/// to the line end (exclusive, before the line ending) and never looks past it.
/// </summary>
internal static class MdBlockSyntax
{
    private static readonly HashSet<string> BlockTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "address", "article", "aside", "base", "basefont", "blockquote", "body", "caption", "center", "col",
        "colgroup", "dd", "details", "dialog", "dir", "div", "dl", "dt", "fieldset", "figcaption", "figure",
        "footer", "form", "frame", "frameset", "h1", "h2", "h3", "h4", "h5", "h6", "head", "header", "hr",
        "html", "iframe", "legend", "li", "link", "main", "menu", "menuitem", "nav", "noframes", "ol",
        "optgroup", "option", "p", "param", "search", "section", "summary", "table", "tbody", "td", "tfoot",
        "th", "thead", "title", "tr", "track", "ul",
    };

    private static readonly string[] RawTags = ["pre", "script", "style", "textarea"];

    internal static bool IsSpace(char value) => value is ' ' or '\t';

    internal static int SkipSpaces(string text, int index, int end)
    {
        while (index < end && IsSpace(text[index])) index++;
        return index;
    }

    internal static int TrimEnd(string text, int start, int end)
    {
        while (end > start && IsSpace(text[end - 1])) end--;
        return end;
    }

    internal static int Run(string text, int index, int end, char value)
    {
        var cursor = index;
        while (cursor < end && text[cursor] == value) cursor++;
        return cursor - index;
    }

    /// <summary>Three or more of one of '-', '_', '*', with only spaces or tabs between them.</summary>
    internal static bool IsThematicBreak(string text, int index, int end)
    {
        var marker = text[index];
        if (marker is not ('-' or '_' or '*')) return false;
        var count = 0;
        for (var cursor = index; cursor < end; cursor++)
        {
            if (text[cursor] == marker) count++;
            else if (!IsSpace(text[cursor])) return false;
        }
        return count >= 3;
    }

    /// <summary>A run of '=' (level 1) or '-' (level 2) followed only by spaces or tabs.</summary>
    internal static int SetextLevel(string text, int index, int end)
    {
        var marker = text[index];
        if (marker is not ('=' or '-')) return 0;
        var cursor = index + Run(text, index, end, marker);
        return SkipSpaces(text, cursor, end) == end ? (marker == '=' ? 1 : 2) : 0;
    }

    /// <summary>
    /// An ATX heading: one to six '#' then a space, a tab or the line end. The content excludes the
    /// surrounding spaces and an optional closing run of '#' that follows a space or tab.
    /// </summary>
    internal static int AtxHeading(string text, int index, int end, out int contentStart, out int contentEnd)
    {
        var level = Run(text, index, end, '#');
        contentStart = contentEnd = 0;
        if (level is 0 or > 6 || (index + level < end && !IsSpace(text[index + level]))) return 0;
        contentStart = SkipSpaces(text, index + level, end);
        contentEnd = TrimEnd(text, contentStart, end);
        var closing = contentEnd;
        while (closing > contentStart && text[closing - 1] == '#') closing--;
        if (closing == contentStart || IsSpace(text[closing - 1])) contentEnd = TrimEnd(text, contentStart, closing);
        return level;
    }

    /// <summary>
    /// The HTML block kind (1 to 7) whose start condition holds at index, or 0. Kind 7 needs a
    /// complete open or closing tag followed only by spaces or tabs.
    /// </summary>
    internal static int HtmlStart(string text, int index, int end)
    {
        if (text[index] != '<' || index + 1 >= end) return 0;
        if (StartsWith(text, index, end, "<!--")) return 2;
        if (text[index + 1] == '?') return 3;
        if (StartsWith(text, index, end, "<![CDATA[")) return 5;
        if (text[index + 1] == '!') return index + 2 < end && LithoCharacters.IsAsciiLetter(text[index + 2]) ? 4 : 0;
        var closing = text[index + 1] == '/';
        var nameStart = index + (closing ? 2 : 1);
        var nameEnd = nameStart;
        while (nameEnd < end && LithoCharacters.IsAsciiLetterOrDigit(text[nameEnd])) nameEnd++;
        if (nameEnd == nameStart || !LithoCharacters.IsAsciiLetter(text[nameStart])) return 0;
        var name = text[nameStart..nameEnd];
        var after = nameEnd < end ? text[nameEnd] : '\n';
        if (!closing && Array.Exists(RawTags, tag => tag.Equals(name, StringComparison.OrdinalIgnoreCase))
            && (IsSpace(after) || after is '>' or '\n'))
            return 1;
        if (BlockTags.Contains(name)
            && (IsSpace(after) || after is '>' or '\n' || (after == '/' && nameEnd + 1 < end && text[nameEnd + 1] == '>')))
            return 6;
        // Kind 7 takes any other tag name; an open tag with a raw-text name of kind 1 is excepted.
        var fullName = text[nameStart..TagName(text, nameStart, end)];
        if (!closing && Array.Exists(RawTags, tag => tag.Equals(fullName, StringComparison.OrdinalIgnoreCase))) return 0;
        var tagEnd = closing ? ClosingTag(text, index, end) : OpenTag(text, index, end);
        return tagEnd > 0 && SkipSpaces(text, tagEnd, end) == end ? 7 : 0;
    }

    /// <summary>Whether a line of an HTML block of kind 1 to 5 holds that kind's end marker.</summary>
    internal static bool HtmlEnds(string text, int index, int end, int kind)
    {
        var line = text.AsSpan(index, end - index);
        return kind switch
        {
            1 => line.IndexOf("</pre>", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("</script>", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("</style>", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("</textarea>", StringComparison.OrdinalIgnoreCase) >= 0,
            2 => line.IndexOf("-->", StringComparison.Ordinal) >= 0,
            3 => line.IndexOf("?>", StringComparison.Ordinal) >= 0,
            4 => line.IndexOf('>') >= 0,
            5 => line.IndexOf("]]>", StringComparison.Ordinal) >= 0,
            _ => false,
        };
    }

    internal static bool StartsWith(string text, int index, int end, string value)
        => end - index >= value.Length && string.CompareOrdinal(text, index, value, 0, value.Length) == 0;

    internal static int TagName(string text, int index, int end)
    {
        if (index >= end || !LithoCharacters.IsAsciiLetter(text[index])) return -1;
        while (index < end && (LithoCharacters.IsAsciiLetterOrDigit(text[index]) || text[index] == '-')) index++;
        return index;
    }

    private static int ClosingTag(string text, int index, int end)
    {
        var cursor = TagName(text, index + 2, end);
        if (cursor < 0) return -1;
        cursor = SkipSpaces(text, cursor, end);
        return cursor < end && text[cursor] == '>' ? cursor + 1 : -1;
    }

    private static int OpenTag(string text, int index, int end)
    {
        var cursor = TagName(text, index + 1, end);
        if (cursor < 0) return -1;
        while (true)
        {
            var spaced = SkipSpaces(text, cursor, end);
            if (spaced >= end) return -1;
            if (text[spaced] == '>') return spaced + 1;
            if (text[spaced] == '/') return spaced + 1 < end && text[spaced + 1] == '>' ? spaced + 2 : -1;
            if (spaced == cursor || !(LithoCharacters.IsAsciiLetter(text[spaced]) || text[spaced] is '_' or ':')) return -1;
            cursor = spaced + 1;
            while (cursor < end && (LithoCharacters.IsAsciiLetterOrDigit(text[cursor]) || text[cursor] is '_' or '.' or ':' or '-')) cursor++;
            var equals = SkipSpaces(text, cursor, end);
            if (equals >= end || text[equals] != '=') continue;
            var value = SkipSpaces(text, equals + 1, end);
            if (value >= end) return -1;
            if (text[value] is '"' or '\'')
            {
                var close = text.IndexOf(text[value], value + 1, end - value - 1);
                if (close < 0) return -1;
                cursor = close + 1;
                continue;
            }
            cursor = value;
            while (cursor < end && !IsSpace(text[cursor]) && text[cursor] is not ('"' or '\'' or '=' or '<' or '>' or '`')) cursor++;
            if (cursor == value) return -1;
        }
    }

    /// <summary>
    /// Splits a table row into trimmed cell ranges. A leading and a trailing '|' are optional; a
    /// backslash escapes the character after it, so "\|" never splits.
    /// </summary>
    internal static List<(int Start, int End)> SplitRow(string text, int index, int end)
    {
        var cells = new List<(int Start, int End)>();
        end = TrimEnd(text, index, end);
        if (index < end && text[index] == '|') index++;
        var cellStart = index;
        for (var cursor = index; cursor < end; cursor++)
        {
            if (text[cursor] == '\\' && cursor + 1 < end) cursor++;
            else if (text[cursor] == '|')
            {
                cells.Add(Trim(cellStart, cursor));
                cellStart = cursor + 1;
            }
        }
        if (cellStart < end || cells.Count == 0) cells.Add(Trim(cellStart, end));
        return cells;

        (int, int) Trim(int start, int stop)
        {
            start = SkipSpaces(text, start, stop);
            return (start, TrimEnd(text, start, stop));
        }
    }

    /// <summary>The column count of a delimiter row such as "| :-- | --: |", or 0.</summary>
    internal static int DelimiterColumns(string text, int index, int end)
    {
        if (text.IndexOf('|', index, end - index) < 0) return 0;
        var cells = SplitRow(text, index, end);
        foreach (var (start, stop) in cells)
        {
            var cursor = start < stop && text[start] == ':' ? start + 1 : start;
            var dashes = Run(text, cursor, stop, '-');
            cursor += dashes;
            if (cursor < stop && text[cursor] == ':') cursor++;
            if (dashes == 0 || cursor != stop) return 0;
        }
        return cells.Count;
    }

    /// <summary>
    /// Reads a link reference definition at index p of paragraph text (lines joined by '\n', leading
    /// indentation removed). It must end at a line end; the title may sit on the next line.
    /// </summary>
    internal static bool TryDefinition(string text, int p, MdParseContext context, out MdDefinitionSyntax definition)
    {
        definition = default;
        if (p >= text.Length || text[p] != '[') return false;
        var labelClose = LabelClose(text, p);
        if (!StartsWith(text, labelClose, text.Length, "]:")) return false;
        var label = text[(p + 1)..labelClose];
        if (!LithoCharacters.IsCommonMarkReferenceLabel(label, context)) return false;
        var cursor = LinkDestination(text, SkipLineSpace(text, labelClose + 2), out var destinationStart, out var destinationEnd);
        // Only "<>" gives an empty destination here.
        if (cursor < 0 || cursor == destinationStart) return false;

        var lineEnd = SkipSpaces(text, cursor, text.Length);
        var titleStart = SkipLineSpace(text, cursor);
        var titleClose = titleStart > cursor && titleStart < text.Length && text[titleStart] is '"' or '\'' or '('
            ? TitleClose(text, titleStart, out _) : -1;
        var after = titleClose < 0 ? -1 : SkipSpaces(text, titleClose + 1, text.Length);
        string? title = null;
        if (after >= 0 && (after == text.Length || text[after] == '\n'))
        {
            title = Decode(text[(titleStart + 1)..titleClose]);
            (cursor, lineEnd) = (titleClose + 1, after);
        }
        else if (lineEnd < text.Length && text[lineEnd] != '\n') return false;
        definition = new(label, p, destinationStart, destinationEnd, Decode(text[destinationStart..destinationEnd]),
            title, cursor, Math.Min(lineEnd + 1, text.Length));
        return true;

        static int SkipLineSpace(string text, int index)
        {
            index = SkipSpaces(text, index, text.Length);
            return index < text.Length && text[index] == '\n' ? SkipSpaces(text, index + 1, text.Length) : index;
        }
    }

    /// <summary>
    /// The index of the ']' closing the link label whose '[' is at index, or where the scan stopped
    /// without one: at a '[', at the text end or past 1000 characters.
    /// </summary>
    internal static int LabelClose(string text, int index)
    {
        var cursor = index + 1;
        while (cursor < text.Length && cursor - index <= 1000 && text[cursor] is not ('[' or ']'))
            cursor += LithoCharacters.IsEscape(text, cursor) ? 2 : 1;
        return cursor;
    }

    /// <summary>
    /// A link destination at index: "&lt;…&gt;" within one line, or a possibly empty run without
    /// spaces or control characters that ends before a ')' outside parentheses, which nest at most
    /// 32 deep so that failed destinations stay cheap. [from, to) is the destination (to is where
    /// the scan stopped on failure); returns the index after it, or -1.
    /// </summary>
    internal static int LinkDestination(string text, int index, out int from, out int to)
    {
        if (index < text.Length && text[index] == '<')
        {
            for (from = to = index + 1; to < text.Length && text[to] is not ('>' or '<' or '\n');)
                to += LithoCharacters.IsEscape(text, to) ? 2 : 1;
            return to < text.Length && text[to] == '>' ? to + 1 : -1;
        }
        var depth = 0;
        for (from = to = index; to < text.Length && text[to] > ' ' && text[to] != '\x7f' && !(text[to] == ')' && depth == 0); to++)
        {
            if (LithoCharacters.IsEscape(text, to)) to++;
            else if (text[to] == '(' && ++depth > 32) return -1;
            else if (text[to] == ')') depth--;
        }
        return depth == 0 ? to : -1;
    }

    /// <summary>
    /// The index of the character closing a link title that '"', '\'' or '(' opens at index, or -1;
    /// stop is where the scan ended. A title in parentheses may not hold an unescaped '('.
    /// </summary>
    internal static int TitleClose(string text, int index, out int stop)
    {
        var close = text[index] == '(' ? ')' : text[index];
        for (stop = index + 1; stop < text.Length && text[stop] != close && !(close == ')' && text[stop] == '(');)
            stop += LithoCharacters.IsEscape(text, stop) ? 2 : 1;
        return stop < text.Length && text[stop] == close ? stop : -1;
    }

    /// <summary>
    /// Decodes backslash escapes of ASCII punctuation and entity or numeric character references,
    /// as in destinations, titles and fence info strings.
    /// </summary>
    internal static string Decode(string text)
    {
        if (text.IndexOf('\\') < 0 && text.IndexOf('&') < 0) return text;
        var builder = new StringBuilder(text.Length);
        for (var cursor = 0; cursor < text.Length; cursor++)
        {
            if (LithoCharacters.IsEscape(text, cursor)) builder.Append(text[++cursor]);
            else if (Entity(text, cursor, out var length) is { } decoded)
            {
                builder.Append(decoded);
                cursor += length - 1;
            }
            else builder.Append(text[cursor]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// The value of the "&amp;name;", "&amp;#123;" or "&amp;#x1F;" reference at index and its length,
    /// or null when there is none or CommonMarkEntities does not know it.
    /// </summary>
    internal static string? Entity(string text, int index, out int length)
    {
        length = EntityLength(text, index);
        if (length == 0) return null;
        var token = text.Substring(index, length);
        var decoded = CommonMarkEntities.Decode(token);
        return decoded == token ? null : decoded;
    }

    /// <summary>The length of an "&amp;name;", "&amp;#123;" or "&amp;#x1F;" token at index, or 0.</summary>
    private static int EntityLength(string text, int index)
    {
        if (text[index] != '&') return 0;
        var cursor = index + 1;
        if (cursor < text.Length && text[cursor] == '#')
        {
            cursor++;
            var hex = cursor < text.Length && text[cursor] is 'x' or 'X';
            if (hex) cursor++;
            var digits = cursor;
            while (cursor < text.Length && cursor - digits < 8 && (hex ? char.IsAsciiHexDigit(text[cursor]) : char.IsAsciiDigit(text[cursor]))) cursor++;
            if (cursor == digits) return 0;
        }
        else
        {
            var name = cursor;
            while (cursor < text.Length && cursor - name < 48 && LithoCharacters.IsAsciiLetterOrDigit(text[cursor])) cursor++;
            if (cursor == name) return 0;
        }
        return cursor < text.Length && text[cursor] == ';' ? cursor + 1 - index : 0;
    }
}
