/*
 * Turns school ids, device ordinals and discriminators into id ranges and back. Each school gets a
 * fixed block of one billion ids, split into one hundred slices of ten million. The range builders
 * validate their inputs and throw ArgumentOutOfRangeException. The reverse lookups SchoolIdOf and
 * DeviceOrdinalOf return null for ids outside any school block instead of throwing. Because the
 * highest school id is capped at nine million, every computed bound fits in a long and stays below
 * the JavaScript safe-integer limit.
 */
using ZalsaRen.Library.Infrastructure;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Arithmetic for partitioned identifiers.
///
/// <para>
/// Every synced table's primary key is carved into school blocks:
/// <c>SchoolId = Id / 1,000,000,000</c>. This class is the single place that
/// division and the ranges below it are written down; everything that needs
/// "is this school's id" should go through here.
/// </para>
///
/// <para>
/// <b>Layout</b> (<c>Id = SchoolId × 1,000,000,000 + Discriminator</c>):
/// <list type="bullet">
/// <item>Ordinals <c>0..98</c> — devices. Ordinal <c>n</c> owns the
///       10,000,000-id slice <c>[b + n·S, b + (n+1)·S)</c>, which is how a
///       device mints ids offline without coordinating with any other device
///       or with the server.</item>
/// <item>Ordinal <c>99</c> — the central server, above every device ordinal
///       so an id it authors can never collide with one a device
///       authored.</item>
/// </list>
/// An id is therefore recognisable from its value alone:
/// see <see cref="SchoolIdOf"/>, <see cref="DeviceOrdinalOf"/>.
/// </para>
///
/// <para>
/// <b>Platform-administrator accounts</b> live at <c>900,000,000 + n</c>,
/// inside the block of school 0, which is never a valid school id.
/// <see cref="IsPlatformAdminId"/> identifies them. Nothing here allocates them.
/// </para>
/// </summary>
public static class SchoolIdPartition
{
    /// <summary>Ids reserved per school.</summary>
    public const long BlockSize = 1_000_000_000L;

    /// <summary>Ids per device slice.</summary>
    public const long DeviceSliceSize = 10_000_000L;

    /// <summary>Highest ordinal accepted by <see cref="ValidateOrdinal"/>, the server's included.</summary>
    public const long MaxDeviceOrdinal = 99;

    /// <summary>Central server's ordinal. Above every device ordinal.</summary>
    /// <remarks>
    /// Any id the server authors for a school must never collide with one a
    /// device authored, and the clean separation is a whole reserved ordinal.
    /// </remarks>
    public const int ServerOrdinal = 99;

    /// <summary>Highest ordinal a device may be assigned (0..98).</summary>
    public const int MaxEnrollableOrdinal = 98;

    /// <summary>JavaScript's <c>Number.MAX_SAFE_INTEGER</c>.</summary>
    public const long MaxJsonSafeInteger = 9_007_199_254_740_991L;

    /// <summary>
    /// Highest school id. Every id in the highest block stays below
    /// <see cref="MaxJsonSafeInteger"/>.
    /// </summary>
    public const long MaxSchoolId = 9_000_000L;

    /// <summary>
    /// First id of platform-administrator space, inside school 0's block
    /// <c>[0, 1,000,000,000)</c>.
    /// </summary>
    public const long PlatformAdminIdBase = 900_000_000L;

    /// <summary>True for platform-administrator ids: <c>900,000,000 + n</c> within block 0, e.g. id 900,000,001.</summary>
    public static bool IsPlatformAdminId(long id) =>
        id > PlatformAdminIdBase && id < BlockSize;

    /// <summary>Lowest id in a school's block.</summary>
    /// <exception cref="ArgumentOutOfRangeException"/>
    public static long BlockLow(long schoolId)
    {
        // Validation rejects school 0, so the range builders can never produce block 0 or the
        // platform-administrator ids inside it.
        ValidateSchoolId(schoolId);
        // Example: school 3 starts at 3,000,000,000.
        return schoolId * BlockSize;
    }

    /// <summary>One past the highest id in the block.</summary>
    /// <exception cref="ArgumentOutOfRangeException"/>
    public static long BlockHigh(long schoolId)
    {
        ValidateSchoolId(schoolId);
        // Exclusive bound: for school 3 this is 4,000,000,000. At the cap of 9,000,000 it is
        // 9,000,001,000,000,000, still under the safe-integer limit.
        return (schoolId + 1) * BlockSize;
    }

    /// <summary>Lowest id in a device's slice.</summary>
    /// <exception cref="ArgumentOutOfRangeException"/>
    public static long DeviceSliceLow(long schoolId, int ordinal)
    {
        // The ordinal is checked before the school id, so when both are bad the ordinal error is
        // the one reported. The check accepts 0..99, the server ordinal included.
        ValidateOrdinal(ordinal);
        // Example: school 3 with ordinal 2 gives 3,000,000,000 + 20,000,000 = 3,020,000,000. The
        // int ordinal is widened to long before multiplying.
        return BlockLow(schoolId) + ordinal * DeviceSliceSize;
    }

    /// <summary>One past the highest id in a device's slice.</summary>
    public static long DeviceSliceHigh(long schoolId, int ordinal)
    {
        ValidateOrdinal(ordinal);
        // Example: the slice for school 3, ordinal 2 ends before 3,030,000,000. For ordinal 99
        // this bound equals BlockHigh, so the server slice closes the block.
        return BlockLow(schoolId) + (ordinal + 1) * DeviceSliceSize;
    }

    /// <summary>True when <paramref name="id"/> falls in <c>ordinal</c>'s slice of <c>schoolId</c>.</summary>
    public static bool IsInDeviceSlice(long schoolId, int ordinal, long id) =>
        id >= DeviceSliceLow(schoolId, ordinal) && id < DeviceSliceHigh(schoolId, ordinal);

    /// <summary>
    /// Id in <paramref name="schoolId"/>'s ordinal-<see cref="ServerOrdinal"/>
    /// slice, reserved for rows the central server authors.
    /// </summary>
    /// <param name="discriminator">0..9,999,999 — the caller's in-slot arithmetic.</param>
    /// <exception cref="ArgumentOutOfRangeException"/>
    public static long ServerAssignedId(long schoolId, long discriminator)
    {
        // A discriminator of 10,000,000 or more would spill out of the slice, so it is rejected.
        if (discriminator < 0 || discriminator >= DeviceSliceSize)
            throw new ArgumentOutOfRangeException(nameof(discriminator),
                $"Discriminator must be between 0 and {DeviceSliceSize - 1}.");
        // Example: school 3 with discriminator 5 gives 3,990,000,005.
        return DeviceSliceLow(schoolId, ServerOrdinal) + discriminator;
    }

    /// <summary>
    /// True if <paramref name="id"/> belongs to <i>this</i> school's block.
    ///
    /// <para>
    /// <b>Deliberately the block, not the slice:</b> any id in the school's
    /// block counts, whichever device or the server authored it.
    /// </para>
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"/>
    public static bool IsInCurrentBlock(long schoolId, long id) =>
        id >= BlockLow(schoolId) && id < BlockHigh(schoolId);

    /// <summary>
    /// Thin over <see cref="IsInCurrentBlock"/>; see that method for why this
    /// is the block test and not a slice test.
    ///
    /// <para>
    /// <b>Must not be used to decide whether submitted data is acceptable.</b>
    /// Validation against the authoring device needs <see cref="IsInDeviceSlice"/>.
    /// </para>
    /// </summary>
    public static bool Owns(long schoolId, long id) => IsInCurrentBlock(schoolId, id);

    /// <summary>
    /// School block containing <paramref name="id"/>, or <c>null</c> for ids
    /// below the first block (platform-administrator ids, 0 and negatives)
    /// and for ids above the highest school. Inverse of <see cref="BlockLow"/>.
    /// </summary>
    public static long? SchoolIdOf(long id)
    {
        // Anything under one billion has no school: negatives, 0 and the platform-administrator
        // range.
        if (id < BlockSize) return null;

        // Integer division drops the offset within the block, so 3,020,000,007 gives 3.
        var schoolId = id / BlockSize;
        // Ids past the last allowed block, such as 9,000,001,000,000,000, also return null rather
        // than a school id that ValidateSchoolId would reject.
        if (schoolId > MaxSchoolId) return null;

        return schoolId;
    }

    /// <summary>
    /// Device slice containing <paramref name="id"/> — 0..98, or 99 for the
    /// central server — or <c>null</c> where
    /// <see cref="SchoolIdOf"/> is.
    ///
    /// <para>
    /// <b>Not a substitute for the author's stored ordinal, and not a
    /// validity check.</b>
    /// </para>
    /// </summary>
    public static int? DeviceOrdinalOf(long id)
    {
        if (SchoolIdOf(id) == null) return null;
        // The remainder is the offset within the block. Dividing it by the slice size gives 0..99,
        // because a block holds exactly 100 slices. For example, 3,020,000,007 gives a remainder
        // of 20,000,007 and then ordinal 2.
        return (int)((id % BlockSize) / DeviceSliceSize);
    }

    /// <exception cref="ArgumentOutOfRangeException"/>
    public static void ValidateOrdinal(int ordinal)
    {
        // The bound is MaxDeviceOrdinal (99), not MaxEnrollableOrdinal, so the server ordinal
        // passes too; the enrolment limit is not enforced here.
        if (ordinal < 0 || ordinal > MaxDeviceOrdinal)
            throw new ArgumentOutOfRangeException(nameof(ordinal),
                $"Device ordinal must be between 0 and {MaxDeviceOrdinal}.");
    }

    private static void ValidateSchoolId(long schoolId)
    {
        // Accepts 1..9,000,000. Zero is refused, which keeps block 0 and its
        // platform-administrator ids out of reach, and the upper cap keeps block bounds below the
        // safe-integer limit.
        if (schoolId <= 0 || schoolId > MaxSchoolId)
            throw new ArgumentOutOfRangeException(nameof(schoolId),
                $"School id must be between 1 and {MaxSchoolId}.");
    }

}
