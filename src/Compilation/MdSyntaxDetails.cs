/*
 * Maps parsed Markdown pieces back to raw source ranges, shifting local offsets by bodyStart with
 * checked addition. It does this for a whole raw text, for each table cell, and for the bracketed
 * label of a link or image. An optional parse context is charged for each cell produced and each
 * character scanned, so limits can apply.
 */
using System.Collections.Generic;
using System.Threading;
using Velbenia.Syntax.Text;

namespace Velbenia.Compilation;

internal static class MdSyntaxDetails
{
    internal static MdRawRange? RawContent(LithoRawText? source, int bodyStart)
    {
        if (source is null) return null;
        var start = source.Map.Global(0);
        var end = source.Map.GlobalEnd(source.Text.Length);
        // A range is returned only when the mapped global length equals the text length, meaning
        // the mapping is contiguous; otherwise the result is null. Example: global start 10,
        // global end 25 and text length 15 give (10 + bodyStart, 15).
        return end - start == source.Text.Length ? new MdRawRange(checked(start + bodyStart), end - start) : null;
    }

    internal static IReadOnlyList<MdTableCellSyntax> TableCells(LithoTable table, int bodyStart, CancellationToken cancellationToken, MdParseContext? context)
    {
        var cells = new List<MdTableCellSyntax>();
        for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
        {
            for (var cellIndex = 0; cellIndex < table.Rows[rowIndex].Count; cellIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                context?.Emit(StructureLimit.TableCells);
                // CellSpans may be null or shorter than Rows; a cell without a recorded span gets
                // a null RawSpan but still gets its text.
                var span = table.CellSpans is not null && rowIndex < table.CellSpans.Count && cellIndex < table.CellSpans[rowIndex].Count ? table.CellSpans[rowIndex][cellIndex] : (SourceSpan?)null;
                cells.Add(new MdTableCellSyntax(rowIndex, cellIndex, span is { } value ? new MdRawRange(checked(value.Start + bodyStart), value.Length) : null, MdSourceMapping.Shift(MdInlineFacts.Text(table.Rows[rowIndex][cellIndex], cancellationToken, includeImageLabels: true), bodyStart)));
            }
        }
        return cells;
    }

    internal static MdRawRange? LinkLabel(string source, MdRawRange? envelope, bool reference, MdParseContext? context)
    {
        if (source is null || envelope is null) return null;
        var span = envelope.Value;
        var start = span.Start;
        // An optional leading '!' marks an image; the label must then begin with '['.
        if (start < span.End && source[start] == '!') start++;
        if (start >= span.End || source[start] != '[') return null;
        // Finds the ']' matching the '[' at opening by counting nesting depth, skipping backslash
        // escapes and code spans. It returns the interior range, or null on a line break or when
        // no match is found.
        MdRawRange? Bracket(int opening)
        {
            var depth = 1;
            for (var index = opening + 1; index < span.End; index++)
            {
                context?.Scan(1);
                var value = source[index];
                if (value is '\n' or '\r') return null;
                if (value == '\\' && index + 1 < span.End) { index++; continue; }
                // A run of n backticks skips ahead to the next run of exactly n; with "``a`b``"
                // the lone backtick is ignored. If no closing run exists, scanning resumes after
                // the opening run.
                if (value == '`') { var open = index; while (index + 1 < span.End && source[index + 1] == '`') { context?.Scan(1); index++; } var run = index - open + 1; for (var scan = index + 1; scan < span.End; scan++) { context?.Scan(1); if (source[scan] != '`') continue; var close = scan; while (close < span.End && source[close] == '`') { context?.Scan(1); close++; } if (close - scan == run) { index = close - 1; break; } scan = close - 1; } continue; }
                // The range excludes both brackets: '[' at 5 and ']' at 9 give (6, 3).
                if (value == '[') depth++; else if (value == ']' && --depth == 0) return new MdRawRange(opening + 1, index - opening - 1);
            }
            return null;
        }
        var output = Bracket(start);
        if (output is null || !reference) return output;
        var first = output.Value;
        // first.End is the index of the closing ']', so spaces and tabs are skipped from just
        // after it.
        for (start = first.End + 1; start < span.End && source[start] is '\t' or ' '; start++) { }
        if (start >= span.End || source[start] != '[') return output;
        var second = Bracket(start);
        // A non-empty second label replaces the first; an empty "[]" or an unmatched second
        // bracket keeps the first label.
        if (second is not null && second.Value.Length > 0) return second;
        return output;
    }
}
