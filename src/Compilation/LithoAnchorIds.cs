/*
 * Hands out unique identifiers: a basis is returned unchanged the first time, and afterwards gets
 * a hyphen and the lowest free number tried from a per-basis counter, so three requests for intro
 * give intro, intro-1 and intro-2.
 */
using System.Globalization;

namespace Velbenia.Compilation;

internal sealed class LithoAnchorIds
{
    private MdParseContext? context;
    private readonly HashSet<string> used;
    private readonly Dictionary<string, int> nextSuffix;

    public LithoAnchorIds(MdParseContext? context = null)
    {
        this.context = context;
        used = new HashSet<string>(StringComparer.Ordinal);
        nextSuffix = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    internal string Next(string basis)
    {
        context?.Scan(basis.Length * (long)sizeof(char));
        if (used.Add(basis))
        {
            return basis;
        }

        int suffix = nextSuffix.TryGetValue(basis, out int next) ? next : 1;
        string candidate;
        do
        {
            // Charges the candidate's longest possible length: the basis plus a hyphen and up to
            // ten suffix digits.
            context?.Scan((basis.Length + 11L) * sizeof(char));
            candidate = basis + "-" + suffix.ToString(CultureInfo.InvariantCulture);
            suffix = checked(suffix + 1);
        }
        while (!used.Add(candidate));

        nextSuffix[basis] = suffix;
        return candidate;
    }
}
