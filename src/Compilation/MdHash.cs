using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Velbenia.Compilation;

/// <summary>
/// Produces SHA-256 content hashes for text.
/// </summary>
internal static class MdHash
{
    /// <summary>
    /// Hashes text as UTF-8 with SHA-256 and returns the digest as lowercase hex.
    /// </summary>
    internal static string Compute(string text)
    {
        using var sha = SHA256.Create();
        // Disable BOM emission, but keep the throwing encoder for unpaired surrogates
        // instead of silently hashing a substituted replacement character.
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetBytes(text);
        var digest = sha.ComputeHash(bytes);
        var output = new StringBuilder(64);
        foreach (var value in digest)
        {
            output.Append(value.ToString("x2", CultureInfo.InvariantCulture));
        }

        return output.ToString();
    }

    /// <summary>
    /// Returns the first UTF-16 index that does not encode valid UTF-8, or <c>-1</c>.
    /// </summary>
    internal static int InvalidUnicode(string text, CancellationToken cancellationToken)
    {
        for (var index = 0; index < text.Length; index++)
        {
            // Polls cancellation once every 128 characters, when the low seven bits of the index
            // are zero.
            if ((index & 0x7F) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            if (char.IsHighSurrogate(text[index]))
            {
                // A high surrogate needs a following low surrogate, so one at the end of the text
                // is reported.
                if (index + 1 >= text.Length || !char.IsLowSurrogate(text[index + 1]))
                {
                    return index;
                }

                // Skips the low surrogate already checked as part of the pair.
                index++;
            }
            else if (char.IsLowSurrogate(text[index]))
            {
                // A low surrogate reached here has no preceding high surrogate.
                return index;
            }
        }

        return -1;
    }
}
