/*
 * Builds the signing block for a report: the chosen signatory's decoded signature, name and title,
 * plus the school stamp. ForAsync reads the current school and the report type's signing choice,
 * then loads the signatory and stamp rows. Image decodes each row's protected image through the
 * protector and keeps the result, keyed by row Id. The cache belongs to one school at a time and
 * is emptied when the school changes or Invalidate is called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Reports;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Reads the chosen signatory and the stamp from the database and decodes their protected
/// signature images.
/// </summary>
public sealed class ReportSigningProvider : IReportSigningProvider
{
    private readonly ISchoolContext _context;
    private readonly IReportDesignService _designs;
    private readonly ISchoolSignatoryRepository _signatories;
    private readonly ISignatureImageProtector _protector;

    // Decoded images are cached per signatory Id.
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Stamp rows go through Image too, so they share this cache with signatories. A row that fails
    /// to unprotect is stored as null and is not retried until the cache is cleared. Invalidate
    /// takes this lock without the gate.
    /// </summary>
    private readonly Dictionary<long, ReportImage?> _images = [];
    /// <summary>
    /// Starts at 0, and ForAsync stops early on any id that is not positive, so the first call
    /// always counts as a school change.
    /// </summary>
    private long _cachedSchoolId;

    public ReportSigningProvider(ISchoolContext context, IReportDesignService designs,
        ISchoolSignatoryRepository signatories, ISignatureImageProtector protector)
    {
        _context = context;
        _designs = designs;
        _signatories = signatories;
        _protector = protector;
    }

    /// <summary>Forgets decoded images so a replaced signature takes effect on the next report.</summary>
    public void Invalidate()
    {
        lock (_images)
        {
            _images.Clear();
        }
    }

    public async Task<ReportSigning> ForAsync(string reportTypeCode, string language)
    {
        long schoolId;
        try
        {
            schoolId = _context.CurrentSchoolId;
        }
        catch
        {
            // No school selected: printed unsigned rather than failing.
            return ReportSigning.None;
        }
        // A zero or negative id also means no school and returns an unsigned block.
        if (schoolId <= 0)
        {
            return ReportSigning.None;
        }

        ReportSigningChoice choice = await _designs.GetSigningAsync(reportTypeCode);
        // This check runs before the gate, so a report with nothing to sign never waits behind
        // another report's database calls.
        if (choice.SignatoryId is null && !choice.ShowStamp)
        {
            return ReportSigning.None;
        }

        // One gate for the cache and the repository round-trips.
        await _gate.WaitAsync();
        try
        {
            // The cache is cleared under the gate so a school switch cannot mix another school's
            // images into this report.
            bool differentSchool = schoolId != _cachedSchoolId;
            if (differentSchool)
            {
                lock (_images)
                {
                    _images.Clear();
                }
                _cachedSchoolId = schoolId;
            }

            var signatory = choice.SignatoryId is long id
                ? await _signatories.GetAsync(schoolId, id)
                : null;
            var stamp = choice.ShowStamp
                ? await _signatories.GetStampAsync(schoolId)
                : null;

            return new ReportSigning(
                signatory is null ? null : Image(signatory),
                signatory?.Name,
                TitleOf(signatory, language),
                stamp is null ? null : Image(stamp));
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string? TitleOf(Library.Models.SchoolSignatory? signatory, string language)
    {
        if (signatory is null)
        {
            return null;
        }
        // For example, "fr-CA" with a blank TitleFr falls back to TitleEn. Any language not
        // starting with "fr" prefers TitleEn and falls back to TitleFr.
        bool french = language.StartsWith("fr", StringComparison.OrdinalIgnoreCase);
        string primary = french ? signatory.TitleFr : signatory.TitleEn;
        if (!string.IsNullOrWhiteSpace(primary))
        {
            return primary;
        }
        return french ? signatory.TitleEn : signatory.TitleFr;
    }

    private ReportImage? Image(Library.Models.SchoolSignatory signatory)
    {
        lock (_images)
        {
            if (_images.TryGetValue(signatory.Id, out ReportImage? cached))
            {
                return cached;
            }
        }

        ReportImage? image = null;
        // A row whose image will not unprotect prints unsigned rather than failing the report.
        if (_protector.TryUnprotect(signatory, out byte[] bytes) && bytes is { Length: > 0 })
        {
            // The key includes RowVersion, so a replaced image on the same row gets a different
            // key.
            image = ReportImage.FromBytes(bytes, $"signatory:{signatory.Id}:{signatory.RowVersion}");
        }
        lock (_images)
        {
            _images[signatory.Id] = image;
        }
        return image;
    }
}
