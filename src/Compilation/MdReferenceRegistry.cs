/*
 * Defines the records for link reference definitions and the character tests used when reading
 * them: punctuation, whitespace, escapes, and label checks. IsCommonMarkReferenceLabel decides
 * whether a bracket body may be a label, and NormalizeReferenceLabel turns an accepted label into
 * its lookup key by collapsing whitespace and case-folding through CommonMarkCaseFolding. Both
 * walk the label once and call context.Scan(8L) on each loop step when a context is supplied.
 */
using Velbenia.Unicode;
using System.Text;

namespace Velbenia.Compilation;

internal sealed record LithoReference(string Url, string Title);

/// <summary>
/// A link reference definition as written: its label, body-relative span of the whole definition,
/// destination span, decoded destination and title.
/// </summary>
internal sealed record MdReferenceDefinition(string Label, MdRawRange RawSpan, MdRawRange? DestinationSpan, string Url, string? Title);

internal static class LithoCharacters
{
    public static bool IsAsciiLetter(char value)
    {
        return value is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
    }

    public static bool IsAsciiLetterOrDigit(char value)
    {
        return IsAsciiLetter(value) || value is >= '0' and <= '9';
    }

    internal static bool IsCommonMarkWhitespace(char value)
    {
        // Any SpaceSeparator character, including the ordinary space and no-break space, counts
        // alongside tab, newline, form feed and carriage return.
        return value is '\t' or '\n' or '\f' or '\r'
            || char.GetUnicodeCategory(value) == System.Globalization.UnicodeCategory.SpaceSeparator;
    }

    internal static bool IsCommonMarkPunctuation(string text, int index)
    {
        // The string-and-index overload categorises a surrogate pair as its whole code point, so
        // symbols outside the BMP are judged correctly.
        var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(text, index);
        return category is System.Globalization.UnicodeCategory.ConnectorPunctuation
            or System.Globalization.UnicodeCategory.DashPunctuation
            or System.Globalization.UnicodeCategory.OpenPunctuation
            or System.Globalization.UnicodeCategory.ClosePunctuation
            or System.Globalization.UnicodeCategory.InitialQuotePunctuation
            or System.Globalization.UnicodeCategory.FinalQuotePunctuation
            or System.Globalization.UnicodeCategory.OtherPunctuation
            or System.Globalization.UnicodeCategory.MathSymbol
            or System.Globalization.UnicodeCategory.CurrencySymbol
            or System.Globalization.UnicodeCategory.ModifierSymbol
            or System.Globalization.UnicodeCategory.OtherSymbol;
    }

    internal static bool IsCommonMarkReferenceLabel(string label, MdParseContext? context)
    {
        // Each code point takes at most two UTF-16 units, so a label longer than 1998 units cannot
        // meet the 999-character limit and is rejected without scanning.
        if (label.Length is > 1998 or 0) return false;
        bool hasText = false;
        int normalizedLength = 0;
        for (int i = 0; i < label.Length; i++)
        {
            context?.Scan(8L);
            normalizedLength++;
            // CommonMark attributes the escape to the following ASCII punctuation character.
            if (IsEscape(label, i))
            {
                // An escape counts as text and consumes the escaped character, so "\]" is accepted
                // even though a bare ']' is not.
                hasText = true;
                normalizedLength++;
                i++;
            }
            else
            {
                if (label[i] is '[' or ']') return false;
                // A label made only of spaces, tabs or line breaks, such as "  ", leaves hasText
                // false and is rejected.
                if (!IsReferenceWhitespace(label[i])) hasText = true;
                // Skipping the low surrogate makes a pair count as one character towards
                // normalizedLength.
                if (char.IsHighSurrogate(label[i]) && i + 1 < label.Length && char.IsLowSurrogate(label[i + 1])) i++;
            }
            // For example, 1000 plain letters reach normalizedLength 1000 on the last step and
            // fail.
            if (normalizedLength > 999) return false;
        }

        return hasText;
    }

    internal static bool IsAsciiPunctuation(char value)
    {
        // These four ranges together cover all 32 ASCII punctuation characters.
        return value is >= '!' and <= '/' or >= ':' and <= '@' or >= '[' and <= '`' or >= '{' and <= '~';
    }

    /// <summary>Whether index holds a backslash that escapes the ASCII punctuation after it.</summary>
    internal static bool IsEscape(string text, int index) =>
        text[index] == '\\' && index + 1 < text.Length && IsAsciiPunctuation(text[index + 1]);

    private static bool IsReferenceWhitespace(char value)
    {
        // This set is narrower than IsCommonMarkWhitespace: it has no form feed and no Unicode
        // space separators.
        return value is ' ' or '\t' or '\n' or '\r';
    }

    /// <summary>
    /// Normalises a label per CommonMark §4.7: runs of whitespace collapse to a single space,
    /// leading and trailing whitespace is removed, and the text is case-folded.
    /// </summary>
    internal static string NormalizeReferenceLabel(string label, MdParseContext? context)
    {
        var builder = new StringBuilder(label.Length);
        bool whitespace = false;
        for (int i = 0; i < label.Length; i++)
        {
            context?.Scan(8L);
            if (IsReferenceWhitespace(label[i]))
            {
                // Whitespace before any output leaves the flag false, and a space is written only
                // before a following non-whitespace character, so "  a \n b " becomes "a b".
                whitespace = builder.Length != 0;
                continue;
            }

            if (whitespace) builder.Append(' ');
            whitespace = false;
            var isPair = char.IsHighSurrogate(label[i])
                && i + 1 < label.Length && char.IsLowSurrogate(label[i + 1]);
            var codePoint = isPair ? char.ConvertToUtf32(label[i], label[i + 1]) : label[i];
            // Folding works on whole code points; when TryFold finds no mapping, the original one
            // or two UTF-16 units are copied unchanged.
            if (CommonMarkCaseFolding.TryFold(codePoint, out var folded)) builder.Append(folded);
            else builder.Append(label, i, isPair ? 2 : 1);
            if (isPair) i++;
        }

        return builder.ToString();
    }
}
