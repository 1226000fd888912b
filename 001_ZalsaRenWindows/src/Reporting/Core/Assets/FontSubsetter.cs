/*
 * Cuts an embedded font down to the glyphs and characters a PDF uses, by calling the HarfBuzz
 * subsetter directly. Subset pins the managed font bytes and wraps them in a read-only blob and
 * face. It then fills the subset input's codepoint set, with the Latin ranges plus the caller's
 * codepoints, and its glyph set, sets the flags, runs the subsetter and copies the result back
 * into a managed array. Every native handle is released in the finally block, and any failure
 * yields null so the caller embeds the full font.
 */
using System.Runtime.InteropServices;

namespace ZalsaRen.Windows.Reporting.Core.Assets;

/// <summary>
/// Subsets a font to the glyphs a document actually shaped, through HarfBuzz.
/// </summary>
/// <remarks>
/// <para>
/// <b>Keep the ids.</b> Glyphs are addressed by id in the PDF, so any remapping would mean
/// rewriting the content stream; <c>RETAIN_GIDS</c> makes the subset a drop-in replacement.
/// Hinting is dropped.
/// </para>
/// </remarks>
public static class FontSubsetter
{
    /// <summary>
    /// Every import binds to this one native library, so if the library is absent the first call
    /// throws DllNotFoundException, which Subset catches.
    /// </summary>
    private const string Lib = "libHarfBuzzSharp";

    /// <summary>
    /// Latin coverage always kept in a subset, in addition to the shaped glyphs and codepoints.
    /// </summary>
    /// <remarks>
    /// Keeping these ranges means Latin text that shaping may surface passes through whether or
    /// not its codepoint was named by the caller, at the cost of a larger output.
    /// </remarks>
    public static readonly IReadOnlyList<(int First, int Last)> LatinRanges =
    [
        (0x0020, 0x007E),   // ASCII
        (0x00A0, 0x024F),   // Latin-1, Latin Extended-A and B
        (0x02C6, 0x02DD),   // spacing modifier letters
        (0x2000, 0x206F),   // general punctuation
        (0x20A0, 0x20CF),   // currency
        (0x2100, 0x215F),   // letterlike and number forms
        (0xFB00, 0xFB06),   // ligatures
    ];

    [DllImport(Lib)] private static extern nint hb_blob_create(nint data, uint length, int mode, nint userData, nint destroy);
    [DllImport(Lib)] private static extern void hb_blob_destroy(nint blob);
    [DllImport(Lib)] private static extern nint hb_blob_get_data(nint blob, out uint length);
    [DllImport(Lib)] private static extern nint hb_face_create(nint blob, uint index);
    [DllImport(Lib)] private static extern void hb_face_destroy(nint face);
    [DllImport(Lib)] private static extern nint hb_face_reference_blob(nint face);
    [DllImport(Lib)] private static extern nint hb_subset_input_create_or_fail();
    [DllImport(Lib)] private static extern void hb_subset_input_destroy(nint input);
    [DllImport(Lib)] private static extern nint hb_subset_input_unicode_set(nint input);
    [DllImport(Lib)] private static extern nint hb_subset_input_glyph_set(nint input);
    [DllImport(Lib)] private static extern void hb_subset_input_set_flags(nint input, uint flags);
    [DllImport(Lib)] private static extern void hb_set_add(nint set, uint codepoint);
    [DllImport(Lib)] private static extern void hb_set_add_range(nint set, uint first, uint last);
    /// <summary>
    /// Returns a new face holding the subset, or zero when subsetting fails.
    /// </summary>
    [DllImport(Lib)] private static extern nint hb_subset_or_fail(nint source, nint input);

    // HB_MEMORY_MODE_READONLY
    private const int MemoryModeReadOnly = 1;

    // HB_SUBSET_FLAGS_NO_HINTING | HB_SUBSET_FLAGS_RETAIN_GIDS
    private const uint FlagNoHinting = 0x0001;
    /// <summary>
    /// The two flags are OR-ed together when the input is configured.
    /// </summary>
    private const uint FlagRetainGids = 0x0002;

    /// <summary>
    /// Subsets a face, or returns <c>null</c> so the caller keeps the whole file.
    /// </summary>
    /// <remarks>
    /// Falling back rather than failing is safe: an un-subsetted font draws the same glyphs the
    /// subset would, only with a larger file.
    /// </remarks>
    public static byte[]? Subset(byte[] fontData, int faceIndex, IEnumerable<ushort> glyphs, IEnumerable<int> codepoints)
    {
        // Empty data, such as a system fallback whose stream could not be opened, leaves nothing
        // to subset.
        if (fontData.Length == 0)
        {
            return null;
        }

        // In read-only mode HarfBuzz uses the buffer in place rather than copying it, so the array
        // must stay pinned until the blob is destroyed in the finally block.
        var handle = GCHandle.Alloc(fontData, GCHandleType.Pinned);
        var blob = nint.Zero;
        var face = nint.Zero;
        var input = nint.Zero;
        var subset = nint.Zero;
        var subsetBlob = nint.Zero;
        try
        {
            // No destroy callback is passed, because the pin is released by this method and not by
            // HarfBuzz.
            blob = hb_blob_create(handle.AddrOfPinnedObject(), (uint)fontData.Length, MemoryModeReadOnly, nint.Zero, nint.Zero);
            // The face index picks a face inside a collection file, and it is 0 for a single font.
            face = hb_face_create(blob, (uint)faceIndex);
            input = hb_subset_input_create_or_fail();
            if (input == nint.Zero)
            {
                return null;
            }

            // The input owns this set, so it is freed along with the input and never destroyed
            // separately.
            var unicode = hb_subset_input_unicode_set(input);
            foreach (var (first, last) in LatinRanges)
            {
                hb_set_add_range(unicode, (uint)first, (uint)last);
            }
            // The caller's codepoints are added on top of the Latin ranges, and adding a duplicate
            // to a set has no effect.
            foreach (var cp in codepoints)
            {
                hb_set_add(unicode, (uint)cp);
            }

            // Glyph ids come from shaping. With RETAIN_GIDS set, they keep their numbers in the
            // output.
            var gids = hb_subset_input_glyph_set(input);
            foreach (var gid in glyphs)
            {
                hb_set_add(gids, gid);
            }

            hb_subset_input_set_flags(input, FlagNoHinting | FlagRetainGids);

            // The source face is left untouched, and the subset arrives as a separate face that
            // must also be destroyed.
            subset = hb_subset_or_fail(face, input);
            if (subset == nint.Zero)
            {
                return null;
            }

            // This takes a reference on the subset's blob, which is released first in the finally
            // block.
            subsetBlob = hb_face_reference_blob(subset);
            var data = hb_blob_get_data(subsetBlob, out var length);
            if (data == nint.Zero || length == 0)
            {
                return null;
            }

            // The bytes are copied out before the finally block runs, because the data pointer
            // refers to native memory owned by the blob.
            var result = new byte[(int)length];
            Marshal.Copy(data, result, 0, (int)length);
            return result;
        }
        // Without the native library the caller keeps the whole font.
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Any other exception propagates, after the finally block has released every handle.
            return null;
        }
        finally
        {
            // Handles are released roughly in reverse order of creation. The pin is freed last,
            // once the blob that points into the pinned array is gone.
            if (subsetBlob != nint.Zero) hb_blob_destroy(subsetBlob);
            if (subset != nint.Zero) hb_face_destroy(subset);
            if (input != nint.Zero) hb_subset_input_destroy(input);
            if (face != nint.Zero) hb_face_destroy(face);
            if (blob != nint.Zero) hb_blob_destroy(blob);
            handle.Free();
        }
    }
}
