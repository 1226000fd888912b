/*
 * Converts between bytes and the 32-character alphabet used for printed codes, five bits per
 * character, most significant first. Encoding drains a bit buffer and zero-fills the last
 * character. Decoding refuses unknown characters and non-zero trailing bits, and accepts either
 * case through a table built once.
 */
namespace ZalsaRen.Library.Services.Verification;

/// <summary>
/// Base-32 with the RFC 4648 alphabet. 30 bytes -> 48 characters, no padding,
/// case-insensitive on decode.
/// </summary>
public static class Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    // -1 for anything outside the alphabet, so decode can reject rather than guess.
    private static readonly sbyte[] Values = BuildValues();

    private static sbyte[] BuildValues()
    {
        // Indexed by character code; the 128 slots cover ASCII, and TryDecode rejects any
        // character beyond them before indexing.
        var v = new sbyte[128];
        Array.Fill(v, (sbyte)-1);

        for (sbyte i = 0; i < Alphabet.Length; i++)
        {
            v[Alphabet[i]] = i;
            // Lower-case letters get the same value; digits 2-7 just overwrite themselves.
            v[char.ToLowerInvariant(Alphabet[i])] = i;
        }

        return v;
    }

    /// <summary>Encodes bytes to an unpadded base-32 string.</summary>
    public static string Encode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty) return string.Empty;

        // 8 output bits per input byte, 5 bits per character, rounded up.
        var chars = new char[(bytes.Length * 8 + 4) / 5];
        int outChars = 0;
        int buffered = 0;
        ulong bits = 0;

        foreach (byte b in bytes)
        {
            bits = (bits << 8) | b;
            buffered += 8;

            while (buffered >= 5)
            {
                // Takes the five oldest unread bits; a single 0xFF byte yields index 31 ('7') with
                // three bits left.
                chars[outChars++] = Alphabet[(int)((bits >> (buffered - 5)) & 0x1F)];
                buffered -= 5;
            }
        }

        // Those three bits are shifted up into a zero-filled character: 111 becomes 11100, index
        // 28 ('4'), so 0xFF encodes as "74".
        if (buffered > 0)
            chars[outChars++] = Alphabet[(int)((bits << (5 - buffered)) & 0x1F)];

        return new string(chars, 0, outChars);
    }

    /// <summary>
    /// Decodes a base-32 string. Returns false for any character outside the alphabet, so a
    /// stray character in a scanned code is refused rather than silently mangled.
    /// </summary>
    public static bool TryDecode(string text, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();

        if (string.IsNullOrEmpty(text)) return false;

        // Rounds down because leftover bits are padding: "74" gives 2*5/8 = 1 byte.
        var output = new byte[text.Length * 5 / 8];
        int outBytes = 0;
        int buffered = 0;
        ulong bits = 0;

        foreach (char c in text)
        {
            if (c >= Values.Length) return false;

            int v = Values[c];
            if (v < 0) return false;

            bits = (bits << 5) | (uint)v;
            buffered += 5;

            if (buffered >= 8)
            {
                output[outBytes++] = (byte)((bits >> (buffered - 8)) & 0xFF);
                buffered -= 8;
            }
        }

        // Leftover bits must be zero, i.e. genuine padding rather than a truncated code.
        if (buffered > 0 && (bits & ((1UL << buffered) - 1)) != 0)
            return false;

        bytes = outBytes == output.Length ? output : output[..outBytes];
        return true;
    }
}
