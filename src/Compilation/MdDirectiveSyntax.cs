/*
 * Recognizes a colon-fenced directive within a given range of the source and records where each of
 * its parts lies. Parse moves one cursor forward over the opening colon run, the expected name and
 * the rest of the header line. It then scans backward from the range end to test whether the last
 * line is a closing fence. Under the docs profile it also reads name=value attributes from the
 * header, and its local functions share the cursor and the attribute and diagnostic lists.
 * ProjectAttributeValue turns each value into decoded text plus segments that map back to raw
 * positions, and an optional context receives Scan and Emit calls throughout.
 */
using System.Text;

namespace Velbenia.Compilation;

/// <summary>
/// A generic directive recognized by the standard Markdown layer.
/// The opening and closing colon runs remain raw. Attribute names and
/// attribute-value ranges are raw, whereas each value also carries its
/// decoded projection.
/// </summary>
internal sealed class MdDirectiveSyntax
{
    /// <summary>
    /// Only Parse builds instances; both lists pass through MdFreeze.Copy, so the result cannot be
    /// changed through the lists the caller built.
    /// </summary>
    private MdDirectiveSyntax(
        string name,
        MdRawRange nameRawSpan,
        MdRawRange openingMarkerRawSpan,
        MdRawRange headerRawSpan,
        MdRawRange contentRawSpan,
        MdRawRange? closingMarkerRawSpan,
        IReadOnlyList<MdDirectiveAttribute> attributes,
        IReadOnlyList<MdDiagnostic> diagnostics)
    {
        Name = name;
        NameRawSpan = nameRawSpan;
        OpeningMarkerRawSpan = openingMarkerRawSpan;
        HeaderRawSpan = headerRawSpan;
        ContentRawSpan = contentRawSpan;
        ClosingMarkerRawSpan = closingMarkerRawSpan;
        Attributes = MdFreeze.Copy(attributes);
        Diagnostics = MdFreeze.Copy(diagnostics);
    }

    internal string Name { get; }
    internal MdRawRange NameRawSpan { get; }
    internal MdRawRange OpeningMarkerRawSpan { get; }
    internal MdRawRange HeaderRawSpan { get; }
    internal MdRawRange ContentRawSpan { get; }
    internal MdRawRange? ClosingMarkerRawSpan { get; }
    internal IReadOnlyList<MdDirectiveAttribute> Attributes { get; }
    internal IReadOnlyList<MdDiagnostic> Diagnostics { get; }
    /// <summary>
    /// Outside the docs profile no diagnostics are produced, so there completeness depends on the
    /// closing fence alone.
    /// </summary>
    internal bool IsComplete => ClosingMarkerRawSpan.HasValue && Diagnostics.Count == 0;

    /// <summary>
    /// Returns null unless the range opens with at least three colons followed by exactly
    /// expectedName; a matching header without a closing fence still yields a result whose
    /// ClosingMarkerRawSpan is null.
    /// </summary>
    internal static MdDirectiveSyntax? Parse(
        string source,
        MdRawRange? envelope,
        string expectedName,
        MdParseContext? context)
    {
        if (source is null || envelope is not { } span)
        {
            return null;
        }

        // Leading spaces and tabs before the fence are skipped but stay inside HeaderRawSpan,
        // which starts at the range start.
        var cursor = span.Start;
        while (cursor < span.End && source[cursor] is '\t' or ' ')
        {
            cursor++;
        }
        var fenceStart = cursor;
        while (cursor < span.End && source[cursor] == ':')
        {
            cursor++;
        }
        var openingLength = cursor - fenceStart;
        // Fewer than three colons is not a directive; the run length is kept because the closing
        // fence must be at least as long, so a '::::' opening rejects a ':::' closing line.
        if (openingLength < 3)
        {
            return null;
        }
        while (cursor < span.End && source[cursor] is '\t' or ' ')
        {
            cursor++;
        }
        var nameStart = cursor;
        while (cursor < span.End && NameCharacter(source[cursor]))
        {
            cursor++;
        }
        // The name run stops at the first character that is not a letter, digit, '-' or '_', and
        // the whole run must equal expectedName ordinally, so 'note' matches neither 'notes' nor
        // 'Note'.
        if (cursor - nameStart != expectedName.Length
            || string.CompareOrdinal(source, nameStart, expectedName, 0, expectedName.Length) != 0)
        {
            return null;
        }

        var nameRaw = new MdRawRange(nameStart, cursor - nameStart);
        // The header ends before the first CR or LF, or at the range end when the directive is a
        // single line.
        var headerEnd = cursor;
        while (headerEnd < span.End && source[headerEnd] is not ('\n' or '\r'))
        {
            context?.Scan();
            headerEnd++;
        }

        // Exactly one line break is consumed after the header, whether CRLF, a lone CR or a lone
        // LF.
        var bodyStart = headerEnd;
        if (bodyStart < span.End && source[bodyStart] == '\r')
        {
            bodyStart++;
        }
        if (bodyStart < span.End && source[bodyStart] == '\n')
        {
            bodyStart++;
        }

        // Walks back to the start of the last line, stopping at bodyStart so the header line is
        // never taken as the closing line; for ':::note\nbody\n:::' covering 0..16 this gives 13.
        var lastLineStart = span.End;
        while (lastLineStart > bodyStart && source[lastLineStart - 1] is not ('\n' or '\r'))
        {
            context?.Scan();
            lastLineStart--;
        }

        // Spaces, tabs and '>' are skipped before the closing colons, so a closing line that
        // carries Markdown blockquote markers still counts.
        var markerEnd = lastLineStart;
        while (markerEnd < span.End && source[markerEnd] is '\t' or ' ' or '>')
        {
            markerEnd++;
        }
        var closingStart = markerEnd;
        while (markerEnd < span.End && source[markerEnd] == ':')
        {
            markerEnd++;
        }
        var closingEnd = markerEnd;
        while (markerEnd < span.End && source[markerEnd] is '\t' or ' ')
        {
            markerEnd++;
        }
        // The last line closes the directive only when its colon run is at least the opening
        // length and nothing but spaces or tabs follows it. In the example the run at 13 has
        // length 3, so the closing range is (13, 3). A one-line directive leaves an empty last
        // line at the range end and is never closed.
        var closing = lastLineStart >= bodyStart
            && closingEnd - closingStart >= openingLength
            && markerEnd == span.End
            ? new MdRawRange(closingStart, closingEnd - closingStart)
            : (MdRawRange?)null;
        // With a closing fence the content stops before the closing line, so the example content
        // is (8, 5): 'body' plus its line break; without one it runs to the range end.
        var contentEnd = closing.HasValue ? lastLineStart : span.End;

        var attributes = new List<MdDirectiveAttribute>();
        var diagnostics = new List<MdDiagnostic>();
        // Attributes and diagnostics are gathered only under the docs profile; otherwise both
        // lists stay empty.
        if (context?.Options.ProfileId == MdOptions.DocsProfile)
        {
            if (expectedName.Length == 0)
            {
                AddDiagnostic("LMD020", "A directive name is required.", nameRaw, "missingName");
            }
            if (!closing.HasValue)
            {
                // The unterminated warning is placed on the opening colon run.
                AddDiagnostic("LMD024", "The directive has no closing fence.", new(fenceStart, openingLength), "unterminated");
            }

            ParseAttributes();
        }

        context?.Emit();
        return new(
            expectedName,
            nameRaw,
            new(fenceStart, openingLength),
            new(span.Start, headerEnd - span.Start),
            new(bodyStart, Math.Max(0, contentEnd - bodyStart)),
            closing,
            attributes,
            diagnostics);

        // Attribute names also allow '.' and ':' on top of the characters a directive name may
        // use.
        static bool NameCharacter(char ch) => LithoCharacters.IsAsciiLetterOrDigit(ch) || ch is '-' or '_';
        static bool AttributeCharacter(char ch) => NameCharacter(ch) || ch is '.' or ':';

        // Each diagnostic is a warning with origin 'directive', and Emit is called before it is
        // added.
        void AddDiagnostic(string id, string message, MdRawRange range, string reason)
        {
            context?.Emit();
            diagnostics.Add(new(id, MdDiagnosticSeverity.Warning, message, range, "directive", reason));
        }

        // Resumes from the cursor left just after the directive name and stops at headerEnd; every
        // branch advances the cursor, so the loop ends.
        void ParseAttributes()
        {
            // Names are compared ordinally; a duplicate is reported but still added to the
            // attribute list.
            var observed = new HashSet<string>(StringComparer.Ordinal);
            while (cursor < headerEnd)
            {
                while (cursor < headerEnd && source[cursor] is '\t' or ' ')
                {
                    context?.Scan();
                    cursor++;
                }
                if (cursor == headerEnd)
                {
                    break;
                }

                var attributeStart = cursor;
                while (cursor < headerEnd && AttributeCharacter(source[cursor]))
                {
                    context?.Scan();
                    cursor++;
                }
                // A character that cannot start a name, such as '=' or a quote, is reported and
                // skipped by one so parsing resumes after it.
                if (cursor == attributeStart)
                {
                    AddDiagnostic("LMD020", "Expected an attribute name.", new(cursor, 1), "attributeName");
                    cursor++;
                    continue;
                }

                var name = source[attributeStart..cursor];
                var nameRange = new MdRawRange(attributeStart, cursor - attributeStart);
                if (!observed.Add(name))
                {
                    AddDiagnostic("LMD023", "A directive attribute is duplicated.", nameRange, "duplicateAttribute");
                }

                while (cursor < headerEnd && source[cursor] is '\t' or ' ')
                {
                    context?.Scan();
                    cursor++;
                }

                // These stay null when there is no '=' or nothing after it; the attribute is still
                // recorded.
                MdRawRange? rawValue = null;
                MdRawRange? openingQuote = null;
                MdRawRange? closingQuote = null;
                MdTextProjection? projectedValue = null;
                if (cursor < headerEnd && source[cursor] == '=')
                {
                    cursor++;
                    while (cursor < headerEnd && source[cursor] is '\t' or ' ')
                    {
                        context?.Scan();
                        cursor++;
                    }
                    if (cursor == headerEnd)
                    {
                        AddDiagnostic("LMD021", "A directive attribute value is required after '='.", new(cursor, 0), "missingValue");
                    }
                    else
                    {
                        // A value opening with a single or double quote must end with that same
                        // quote character; any other value is unquoted and ends at the next space
                        // or tab.
                        var quote = source[cursor] is '"' or '\'' ? source[cursor] : '\0';
                        if (quote != 0)
                        {
                            openingQuote = new(cursor, 1);
                            cursor++;
                        }
                        var valueStart = cursor;
                        while (cursor < headerEnd)
                        {
                            context?.Scan();
                            if (quote == 0 ? source[cursor] is '\t' or ' ' : source[cursor] == quote)
                            {
                                break;
                            }
                            // Inside quotes, a backslash before the active quote or before another
                            // backslash consumes both characters, so an escaped quote does not end
                            // the value.
                            if (source[cursor] == '\\'
                                && quote != 0
                                && cursor + 1 < headerEnd
                                && (source[cursor + 1] == quote || source[cursor + 1] == '\\'))
                            {
                                cursor++;
                            }
                            cursor++;
                        }
                        // The raw value excludes both quotes but keeps the escape backslashes;
                        // only the projection removes them.
                        rawValue = new(valueStart, cursor - valueStart);
                        projectedValue = ProjectAttributeValue(rawValue.Value, quote);
                        // If the header ends before a closing quote, the value runs to the header
                        // end and the warning points at the opening quote.
                        if (quote != 0)
                        {
                            if (cursor < headerEnd)
                            {
                                closingQuote = new(cursor, 1);
                                cursor++;
                            }
                            else
                            {
                                AddDiagnostic("LMD022", "A directive attribute quote is not closed.", openingQuote.Value, "unclosedQuote");
                            }
                        }
                    }
                }
                else
                {
                    AddDiagnostic("LMD021", "A directive attribute requires '=' and a value.", nameRange, "missingValue");
                }

                context?.Emit();
                // The attribute's full range runs from its name to the cursor, so it includes any
                // closing quote.
                attributes.Add(new(
                    name,
                    new(attributeStart, cursor - attributeStart),
                    nameRange,
                    rawValue,
                    openingQuote,
                    closingQuote,
                    projectedValue));
            }
        }

        // Splits the value into Linear runs copied unchanged and Atomic two-character escapes that
        // decode to one character. For the raw characters x\"y in a double-quoted value the text
        // is x"y, with segments decoded (0,1) from one raw character, (1,1) from the two-character
        // escape and (2,1) from one raw character. An unquoted value becomes a single Linear
        // segment, and an empty quoted value gives empty text and no segments.
        MdTextProjection ProjectAttributeValue(MdRawRange span, char quote)
        {
            var builder = new StringBuilder();
            var segments = new List<MdSourceSegment>();
            var cursor = span.Start;
            while (cursor < span.End)
            {
                context?.Scan();
                var segmentStart = cursor;
                if (source[cursor] == '\\' && quote != 0 && cursor + 1 < span.End
                    && (source[cursor + 1] == quote || source[cursor + 1] == '\\'))
                {
                    context?.Emit();
                    segments.Add(new(new(builder.Length, 1), new MdRawRange(cursor, 2), MdSegmentKind.Atomic));
                    builder.Append(source[cursor + 1]);
                    cursor += 2;
                    continue;
                }

                // Extends the Linear run up to the next escape that the test above would accept;
                // it advances at least once because the first character is not such an escape.
                while (cursor < span.End
                    && (source[cursor] != '\\'
                        || quote == 0
                        || cursor + 1 >= span.End
                        || (source[cursor + 1] != quote && source[cursor + 1] != '\\')))
                {
                    context?.Scan();
                    cursor++;
                }
                context?.Emit();
                // Decoded positions are taken from the builder length before appending, so the
                // segments follow one another without gaps in the decoded text.
                segments.Add(new(new(builder.Length, cursor - segmentStart), new MdRawRange(segmentStart, cursor - segmentStart), MdSegmentKind.Linear));
                builder.Append(source, segmentStart, cursor - segmentStart);
            }
            return new(builder.ToString(), segments);
        }
    }
}
