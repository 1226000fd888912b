/*
 * Builds random temporary passwords from a cryptographic random source. It fills every position
 * from a combined letter-and-digit alphabet, then overwrites two distinct random positions with a
 * forced letter and a forced digit, so every result contains at least one of each.
 */
using System.Security.Cryptography;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Random, human-readable temporary passwords for support resets and new bulk
/// accounts: no fixed value anywhere, only unambiguous characters (no 0/O/1/l/I
/// confusion pairs), and a letter and a digit guaranteed in every password,
/// whatever length a caller asked for.
/// </summary>
public static class TemporaryPassword
{
    private const string Letters = "ABCDEFGHJKMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz";
    private const string Digits = "23456789";

    /// <summary>Default length, including one forced letter and one forced digit at random positions.</summary>
    public const int DefaultLength = 10;

    public static string Generate(int length = DefaultLength)
    {
        // Lengths below 6, including zero and negative values, are raised to 6 rather than
        // rejected.
        if (length < 6)
        {
            length = 6;
        }

        const string alphabet = Letters + Digits;
        var chars = new char[length];
        for (var i = 0; i < length; i++)
        {
            chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        }

        // Two distinct forced positions, never clobbering each other.
        var letterPos = RandomNumberGenerator.GetInt32(length);
        // The offset added to letterPos ranges from 1 to length − 1, so the two positions can
        // never coincide. Example: length 10, letterPos 9 and a draw of 0 give (9 + 1 + 0) % 10 =
        // 0.
        var digitPos = (letterPos + 1 + RandomNumberGenerator.GetInt32(length - 1)) % length;
        chars[letterPos] = Letters[RandomNumberGenerator.GetInt32(Letters.Length)];
        chars[digitPos] = Digits[RandomNumberGenerator.GetInt32(Digits.Length)];

        return new string(chars);
    }
}
