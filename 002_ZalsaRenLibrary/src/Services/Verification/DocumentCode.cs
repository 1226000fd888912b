/*
 * Packs a DocumentStamp into 20 big-endian payload bytes and appends the first 10 bytes of an
 * HMAC-SHA256 over a fixed domain string plus that payload. The 30 bytes are then printed as 48
 * base-32 characters. Reading runs the other way: TryParse decodes and range-checks the fields and
 * returns a ParsedDocumentCode holding copies of the payload and signature. Its SignedWith
 * recomputes the tag under whatever key the caller supplies. Parsing and signature checking are
 * separate steps, so a caller must do both.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZalsaRen.Library.Services.Verification;

/// <summary>
/// The fields a document code carries.
/// </summary>
/// <param name="Kind">Which document this code stands for.</param>
/// <param name="KeyId">Which key signed it; selects the key at verification time.</param>
/// <param name="SchoolId">Global school id, 1 to 9,000,000.</param>
/// <param name="SubjectId">The learner; 0 where meaningless for a kind.</param>
/// <param name="PeriodId">The term, assessment window, etc.; 0 where meaningless.</param>
/// <param name="IssuedOn">Date the document was issued.</param>
/// <param name="Headline">One whole, non-secret money figure, in minor units; 0 where none.</param>
public sealed record DocumentStamp(
    VerifiableDocument Kind,
    int KeyId,
    long SchoolId,
    long SubjectId,
    long PeriodId,
    DateOnly IssuedOn,
    long Headline);

/// <summary>
/// A decoded code, plus what it takes to check its signature.
/// </summary>
public sealed class ParsedDocumentCode
{
    // Everything <see cref="SignedWith"/> needs, so it need not be re-decoded.
    private readonly byte[] _payload;
    private readonly byte[] _signature;

    /// <summary>
    /// Only TryParse builds these, passing slices whose lengths it has already fixed.
    /// </summary>
    internal ParsedDocumentCode(DocumentStamp stamp, byte[] payload, byte[] signature)
    {
        Stamp = stamp;
        _payload = payload;
        _signature = signature;
    }

    public DocumentStamp Stamp { get; }

    /// <summary>
    /// Whether the signature holds under <paramref name="secret"/>.
    /// </summary>
    public bool SignedWith(ReadOnlySpan<byte> secret)
    {
        // Encode refuses an empty key, so no genuine code can match one.
        if (secret.IsEmpty) return false;

        // Constant time, so a mismatch leaks nothing about how much of the signature was right.
        Span<byte> expected = stackalloc byte[DocumentCode.SignatureBytes];
        // Recomputes the tag over the stored payload bytes rather than a re-encoding of Stamp, so
        // any changed payload bit changes the result.
        DocumentCode.Sign(_payload, secret, expected);

        return CryptographicOperations.FixedTimeEquals(expected, _signature);
    }
}

/// <summary>
/// Builds and reads the value a printed document carries in order to prove itself.
///
/// <para>A code carries this stamp and a truncated HMAC over it. It is not confidential:
/// the fields are plain base-32 to anyone holding the code.</para>
///
/// <para>Layout (30 bytes, 48 characters):</para>
/// <code>
///  byte 0   (version &lt;&lt; 4 | kind)
///  byte 1   key id                           selects the key at verification
///  byte 2   flags                            bit 0 subject, bit 1 period: school-local vs carried
///  bytes 3-5   school id    (24 bits; 1 to 9,000,000)
///  bytes 6-9   subject id   (32; 0 none)
///  bytes 10-13 period id    (32; same)
///  bytes 14-15 issue date   (days since 2020-01-01)
///  bytes 16-19 headline     (32; one whole money figure, minor units, 0 none)
///  bytes 20-29 signature    truncated HMAC-SHA256 over a fixed domain string and the payload
/// </code>
/// </summary>
public static class DocumentCode
{
    /// <summary>Layout version, the top nibble of byte 0.</summary>
    public const int FormatVersion = 1;

    /// <summary>Stamp bytes before signing.</summary>
    public const int PayloadBytes = 20;

    /// <summary>HMAC truncation.</summary>
    public const int SignatureBytes = 10;

    /// <summary>PayloadBytes + SignatureBytes.</summary>
    public const int TotalBytes = 30;

    /// <summary>TotalBytes * 8 divides evenly by five, so the rounding in <see cref="Base32.Encode"/> never runs.</summary>
    public const int CodeLength = 48;

    // Flag bits for bytes whose real value may exceed what the local encoding can carry.
    private const int FlagSubjectIsSchoolLocal = 0x01;
    private const int FlagPeriodIsSchoolLocal = 0x02;

    // One fixed instant rather than any school's clock, so the byte means the same thing
    // wherever it is read.
    private static readonly DateOnly Epoch = new(2020, 1, 1);

    // The HMAC also covers a fixed string so a signature here means nothing in any other HMAC
    // output of the same key.
    private static readonly byte[] Domain = Encoding.ASCII.GetBytes("ZalsaRen/DocumentCode/v1");

    /// <summary>Days since the epoch, the unit the issue date is stored in.</summary>
    public static int DayNumber(DateOnly date) => date.DayNumber - Epoch.DayNumber;

    /// <summary>Inverse of <see cref="DayNumber"/>.</summary>
    public static DateOnly DateFromDayNumber(long days) => Epoch.AddDays((int)days);

    /// <summary>
    /// Encodes a stamp, signed under <paramref name="secret"/>, for printing. The key id in
    /// the stamp selects which key the reader will look for, so it must be the id of the key
    /// actually used here.
    /// </summary>
    public static string Encode(DocumentStamp stamp, ReadOnlySpan<byte> secret)
    {
        ArgumentNullException.ThrowIfNull(stamp);
        if (secret.IsEmpty)
            throw new ArgumentException("A signing key is required.", nameof(secret));

        // Payload goes in bytes 0-19 and the signature in 20-29, written in that order because the
        // signature covers the payload.
        var bytes = new byte[TotalBytes];
        WritePayload(stamp, bytes.AsSpan(0, PayloadBytes));

        Sign(bytes.AsSpan(0, PayloadBytes), secret, bytes.AsSpan(PayloadBytes, SignatureBytes));

        // 30 bytes are 240 bits, exactly 48 characters, so the result always has CodeLength
        // characters.
        return Base32.Encode(bytes);
    }

    private static void WritePayload(DocumentStamp stamp, Span<byte> into)
    {
        byte kind = (byte)stamp.Kind;
        // The kind shares byte 0 with the version, so it must fit in four bits; 0 is refused as
        // well.
        if (kind is 0 or > 15)
            throw new ArgumentOutOfRangeException(nameof(stamp), "Document kind must be 1-15.");

        // Key id 0 is refused here and in TryParse, so a zero byte never names a key.
        if (stamp.KeyId is < 1 or > 255)
            throw new ArgumentOutOfRangeException(nameof(stamp), "Key id must be 1-255.");

        long school = stamp.SchoolId;
        // 9,000,000 fits in the 24 bits of bytes 3-5, whose ceiling is 16,777,215.
        if (school is < 1 or > 9_000_000)
            throw new ArgumentOutOfRangeException(nameof(stamp), "School id is outside the allowed range.");

        // A 0 in the cell means the document has no subject or no period. Otherwise an id is
        // carried either as an offset into the school's id block or whole.

        int flags = 0;

        // Returns the 32-bit cell value for one id and sets that id's flag when the local form is
        // used.
        uint Localise(long id, string field, ref int flags, int flag)
        {
            if (id < 0) throw new ArgumentOutOfRangeException(field, $"{field} cannot be negative.");
            if (id == 0) return 0;

            // Local form - but only if the id really is in *this* school's block.
            if (SchoolIdPartition.IsInCurrentBlock(school, id))
            {
                flags |= flag;
                // Stores the offset from the block's low end, which TryParse adds back; an id 123
                // above BlockLow is stored as 123 with the flag set.
                return (uint)(id - SchoolIdPartition.BlockLow(school));
            }

            // Not ours. Fit whole, or not at all: a lossy fit would bring back a different id
            // on the way back.
            if (id > uint.MaxValue)
                throw new ArgumentOutOfRangeException(field,
                    $"{field} ({id}) is neither inside school {school}'s id block nor small enough " +
                    "to carry whole.");

            // The flag stays clear, so TryParse returns this value as the id itself.
            return (uint)id;
        }

        uint subject = Localise(stamp.SubjectId, nameof(stamp.SubjectId), ref flags, FlagSubjectIsSchoolLocal);
        uint period = Localise(stamp.PeriodId, nameof(stamp.PeriodId), ref flags, FlagPeriodIsSchoolLocal);

        // Same arithmetic as DayNumber: 2020-02-01 gives 31. Dates before the epoch or more than
        // 65,535 days after it do not fit in two bytes.
        int days = stamp.IssuedOn.DayNumber - Epoch.DayNumber;
        if (days is < 0 or > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(stamp), "Issue date is outside the allowed range.");

        long headline = stamp.Headline;
        // Bytes 16-19 hold an unsigned 32-bit value, so negatives and anything above 4,294,967,295
        // are refused rather than wrapped.
        if (headline is < 0 or > uint.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(stamp), "Headline figure is outside the allowed range.");

        // Version 1 with kind 3 gives 0x13; the reader checks the top nibble before anything else.
        into[0] = (byte)(FormatVersion << 4 | kind);
        into[1] = (byte)stamp.KeyId;
        into[2] = (byte)flags;
        // The cast is lossless because the school id was already bounded to 9,000,000.
        WriteUInt24(into.Slice(3, 3), (uint)school);
        WriteUInt32(into.Slice(6, 4), subject);
        WriteUInt32(into.Slice(10, 4), period);
        WriteUInt16(into.Slice(14, 2), (ushort)days);
        WriteUInt32(into.Slice(16, 4), (uint)headline);
    }

    /// <summary>
    /// Reads a code, decoding and structurally validating it. Says nothing about the
    /// signature - see <see cref="ParsedDocumentCode.SignedWith"/>.
    /// </summary>
    public static bool TryParse(string code, out ParsedDocumentCode? parsed)
    {
        parsed = null;

        if (string.IsNullOrWhiteSpace(code)) return false;

        // Surrounding whitespace from scanning or copying is ignored; inner spaces still fail the
        // length or alphabet check.
        string normalised = code.Trim();
        if (normalised.Length != CodeLength) return false;

        // The byte count is checked as well as the character count, so the fixed-offset reads
        // below stay in range.
        if (!Base32.TryDecode(normalised, out var bytes) || bytes.Length != TotalBytes)
            return false;

        if (bytes[0] >> 4 != FormatVersion) return false;

        var kind = (VerifiableDocument)(byte)(bytes[0] & 0x0F);
        // Rejects low-nibble values that VerifiableDocument does not define.
        if (!Enum.IsDefined(kind)) return false;

        int keyId = bytes[1];
        if (keyId == 0) return false;

        int flags = bytes[2];

        long school = ReadUInt24(bytes.AsSpan(3, 3));
        // Same school-id bounds as WritePayload.
        if (school is < 1 or > 9_000_000) return false;

        uint subject = ReadUInt32(bytes.AsSpan(6, 4));
        uint period = ReadUInt32(bytes.AsSpan(10, 4));
        // Any ushort is a usable day offset, so Epoch.AddDays below is given a value WritePayload
        // could have written.
        int days = ReadUInt16(bytes.AsSpan(14, 2));

        // Undoes Localise: 0 stays 0 whatever the flag, a flagged value gets BlockLow of the
        // school added, and an unflagged one is the id itself.
        long Globalise(long schoolId, uint local, bool isSchoolLocal) =>
            local == 0 ? 0 : isSchoolLocal ? SchoolIdPartition.BlockLow(schoolId) + local : local;

        var stamp = new DocumentStamp(
            kind,
            keyId,
            school,
            Globalise(school, subject, (flags & FlagSubjectIsSchoolLocal) != 0),
            Globalise(school, period, (flags & FlagPeriodIsSchoolLocal) != 0),
            Epoch.AddDays(days),
            Headline: ReadUInt32(bytes.AsSpan(16, 4)));

        // Array ranges copy, so the parsed object keeps its own 20 payload and 10 signature bytes.
        parsed = new ParsedDocumentCode(
            stamp,
            bytes[..PayloadBytes],
            bytes[PayloadBytes..]);
        return true;
    }

    /// <summary>
    /// Writes the signature over the domain string and the payload. Internal so that
    /// <see cref="ParsedDocumentCode"/> can recompute it.
    /// </summary>
    internal static void Sign(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> secret, Span<byte> into)
    {
        // Room for the full SHA-256 digest; only the first SignatureBytes are kept.
        Span<byte> digest = stackalloc byte[32];

        // The secret is copied to an array for the HMACSHA256 constructor, and the instance is
        // disposed after this one hash.
        using (var hmac = new HMACSHA256(secret.ToArray()))
        {
            // The MAC input is the domain string followed by the payload.
            var tagged = new byte[Domain.Length + payload.Length];
            Domain.CopyTo(tagged, 0);
            payload.CopyTo(tagged.AsSpan(Domain.Length));

            // If the hash cannot be written, nothing is copied into the output and the caller gets
            // an exception instead of a partial signature.
            if (hmac.TryComputeHash(tagged, digest, out int written))
                digest[..SignatureBytes].CopyTo(into);
            else
                throw new CryptographicException("Could not compute the document signature.");
        }
    }

    // Big-endian fixed-width codecs.

    private static void WriteUInt16(Span<byte> into, ushort v)
    {
        // Most significant byte first, matching the Read helpers: 0x1234 is written as 12 34.
        into[0] = (byte)(v >> 8);
        into[1] = (byte)v;
    }

    private static void WriteUInt24(Span<byte> into, uint v)
    {
        into[0] = (byte)(v >> 16);
        into[1] = (byte)(v >> 8);
        into[2] = (byte)v;
    }

    private static void WriteUInt32(Span<byte> into, uint v)
    {
        into[0] = (byte)(v >> 24);
        into[1] = (byte)(v >> 16);
        into[2] = (byte)(v >> 8);
        into[3] = (byte)v;
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> from) =>
        (ushort)((from[0] << 8) | from[1]);

    /// <summary>
    /// Reverses WriteUInt24; three bytes give at most 16,777,215.
    /// </summary>
    private static uint ReadUInt24(ReadOnlySpan<byte> from) =>
        ((uint)from[0] << 16) | ((uint)from[1] << 8) | from[2];

    private static uint ReadUInt32(ReadOnlySpan<byte> from) =>
        ((uint)from[0] << 24) | ((uint)from[1] << 16) | ((uint)from[2] << 8) | from[3];
}
