/*
 * Maps a single code point to its full case-folded text for comparing reference labels. A small
 * table of exceptions is parsed once from a packed hex string; every other code point falls back
 * to invariant lower-casing. TryFold reports whether the code point changes, so callers can keep
 * the original character when it does not.
 */
using System.Globalization;

namespace Velbenia.Unicode;

/// <summary>
/// Unicode full case folding (CaseFolding.txt statuses C and F) for reference labels. The table
/// keeps only the code points whose folding differs from invariant lower-casing; every other code
/// point folds to its invariant lower case.
/// </summary>
internal static class CommonMarkCaseFolding
{
    /// <summary>
    /// "code:folded code points" pairs in hex, from CaseFolding.txt of Unicode 15.
    /// </summary>
    private const string Differences =
        "00B5:03BC,00DF:0073 0073,0130:0069 0307,0149:02BC 006E,017F:0073,01F0:006A 030C,0345:03B9," +
        "0390:03B9 0308 0301,03B0:03C5 0308 0301,03C2:03C3,03D0:03B2,03D1:03B8,03D5:03C6,03D6:03C0," +
        "03F0:03BA,03F1:03C1,03F5:03B5,0587:0565 0582,13F8:13F0,13F9:13F1,13FA:13F2,13FB:13F3,13FC:13F4," +
        "13FD:13F5,1C80:0432,1C81:0434,1C82:043E,1C83:0441,1C84:0442,1C85:0442,1C86:044A,1C87:0463," +
        "1C88:A64B,1E96:0068 0331,1E97:0074 0308,1E98:0077 030A,1E99:0079 030A,1E9A:0061 02BE,1E9B:1E61," +
        "1E9E:0073 0073,1F50:03C5 0313,1F52:03C5 0313 0300,1F54:03C5 0313 0301,1F56:03C5 0313 0342," +
        "1F80:1F00 03B9,1F81:1F01 03B9,1F82:1F02 03B9,1F83:1F03 03B9,1F84:1F04 03B9,1F85:1F05 03B9," +
        "1F86:1F06 03B9,1F87:1F07 03B9,1F88:1F00 03B9,1F89:1F01 03B9,1F8A:1F02 03B9,1F8B:1F03 03B9," +
        "1F8C:1F04 03B9,1F8D:1F05 03B9,1F8E:1F06 03B9,1F8F:1F07 03B9,1F90:1F20 03B9,1F91:1F21 03B9," +
        "1F92:1F22 03B9,1F93:1F23 03B9,1F94:1F24 03B9,1F95:1F25 03B9,1F96:1F26 03B9,1F97:1F27 03B9," +
        "1F98:1F20 03B9,1F99:1F21 03B9,1F9A:1F22 03B9,1F9B:1F23 03B9,1F9C:1F24 03B9,1F9D:1F25 03B9," +
        "1F9E:1F26 03B9,1F9F:1F27 03B9,1FA0:1F60 03B9,1FA1:1F61 03B9,1FA2:1F62 03B9,1FA3:1F63 03B9," +
        "1FA4:1F64 03B9,1FA5:1F65 03B9,1FA6:1F66 03B9,1FA7:1F67 03B9,1FA8:1F60 03B9,1FA9:1F61 03B9," +
        "1FAA:1F62 03B9,1FAB:1F63 03B9,1FAC:1F64 03B9,1FAD:1F65 03B9,1FAE:1F66 03B9,1FAF:1F67 03B9," +
        "1FB2:1F70 03B9,1FB3:03B1 03B9,1FB4:03AC 03B9,1FB6:03B1 0342,1FB7:03B1 0342 03B9,1FBC:03B1 03B9," +
        "1FBE:03B9,1FC2:1F74 03B9,1FC3:03B7 03B9,1FC4:03AE 03B9,1FC6:03B7 0342,1FC7:03B7 0342 03B9," +
        "1FCC:03B7 03B9,1FD2:03B9 0308 0300,1FD3:03B9 0308 0301,1FD6:03B9 0342,1FD7:03B9 0308 0342," +
        "1FE2:03C5 0308 0300,1FE3:03C5 0308 0301,1FE4:03C1 0313,1FE6:03C5 0342,1FE7:03C5 0308 0342," +
        "1FF2:1F7C 03B9,1FF3:03C9 03B9,1FF4:03CE 03B9,1FF6:03C9 0342,1FF7:03C9 0342 03B9,1FFC:03C9 03B9," +
        "AB70:13A0,AB71:13A1,AB72:13A2,AB73:13A3,AB74:13A4,AB75:13A5,AB76:13A6,AB77:13A7,AB78:13A8," +
        "AB79:13A9,AB7A:13AA,AB7B:13AB,AB7C:13AC,AB7D:13AD,AB7E:13AE,AB7F:13AF,AB80:13B0,AB81:13B1," +
        "AB82:13B2,AB83:13B3,AB84:13B4,AB85:13B5,AB86:13B6,AB87:13B7,AB88:13B8,AB89:13B9,AB8A:13BA," +
        "AB8B:13BB,AB8C:13BC,AB8D:13BD,AB8E:13BE,AB8F:13BF,AB90:13C0,AB91:13C1,AB92:13C2,AB93:13C3," +
        "AB94:13C4,AB95:13C5,AB96:13C6,AB97:13C7,AB98:13C8,AB99:13C9,AB9A:13CA,AB9B:13CB,AB9C:13CC," +
        "AB9D:13CD,AB9E:13CE,AB9F:13CF,ABA0:13D0,ABA1:13D1,ABA2:13D2,ABA3:13D3,ABA4:13D4,ABA5:13D5," +
        "ABA6:13D6,ABA7:13D7,ABA8:13D8,ABA9:13D9,ABAA:13DA,ABAB:13DB,ABAC:13DC,ABAD:13DD,ABAE:13DE," +
        "ABAF:13DF,ABB0:13E0,ABB1:13E1,ABB2:13E2,ABB3:13E3,ABB4:13E4,ABB5:13E5,ABB6:13E6,ABB7:13E7," +
        "ABB8:13E8,ABB9:13E9,ABBA:13EA,ABBB:13EB,ABBC:13EC,ABBD:13ED,ABBE:13EE,ABBF:13EF,FB00:0066 0066," +
        "FB01:0066 0069,FB02:0066 006C,FB03:0066 0066 0069,FB04:0066 0066 006C,FB05:0073 0074," +
        "FB06:0073 0074,FB13:0574 0576,FB14:0574 0565,FB15:0574 056B,FB16:057E 0576,FB17:0574 056D";

    /// <summary>
    /// Built once when the class is first used and only read afterwards. Keys are code points, and
    /// values are already-converted UTF-16 strings, so one entry can expand to several characters.
    /// </summary>
    private static readonly Dictionary<int, string> table = Build();

    /// <summary>
    /// Code points in the table always return true, even where the folded text equals the input, as
    /// it does for the Cherokee capitals added in Build. For all other code points the result is
    /// true only when lower-casing changes the text: 'A' (U+0041) gives "a" and true, while 'a'
    /// gives "a" and false. The code point must be a valid scalar value, or char.ConvertFromUtf32
    /// throws.
    /// </summary>
    internal static bool TryFold(int codePoint, out string folded)
    {
        if (table.TryGetValue(codePoint, out var value))
        {
            folded = value;
            return true;
        }

        // Code points above U+FFFF become a surrogate pair here, so ToLowerInvariant works on the
        // whole pair and not on one half.
        var original = char.ConvertFromUtf32(codePoint);
        folded = original.ToLowerInvariant();
        // Ordinal string comparison, so "changed" means any difference in UTF-16 units.
        return folded != original;
    }

    /// <summary>
    /// Entries are separated by ',', each key from its value by ':', and multi-code-point values
    /// are separated by spaces. Each hex number is turned into a UTF-16 string and the parts are
    /// joined.
    /// </summary>
    private static Dictionary<int, string> Build()
    {
        var result = new Dictionary<int, string>();
        foreach (var entry in Differences.Split(','))
        {
            var parts = entry.Split(':');
            // Indexer assignment means a key listed twice keeps its last value. The Cherokee loop
            // below runs after this loop, so it overrides any entry in its range.
            result[int.Parse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture)] = string.Concat(
                parts[1].Split(' ').Select(code => char.ConvertFromUtf32(int.Parse(code, NumberStyles.HexNumber, CultureInfo.InvariantCulture))));
        }

        // Cherokee capitals fold to themselves, while invariant lower-casing maps them to U+AB70-U+ABBF
        // and U+13F8-U+13FD.
        for (int code = 0x13A0; code <= 0x13F5; code++) result[code] = char.ConvertFromUtf32(code);
        return result;
    }
}
