/*
 * Builds the school header data the report engine prints (names, government block, contacts, bank
 * account, logo, emblem, letterhead switches and theme) from the current school's record, its
 * saved report profile and its logo bytes. GetAsync reads all three sources for the current school
 * id, merges them in Build and keeps the result as a single cached entry. A later call for the
 * same school returns that entry without reading again, and a call for another school replaces it.
 * Build starts from level defaults and lets the profile override them field by field, and EmblemOf
 * decodes the profile's stored emblem text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Photos;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Core.Definitions;
using ZalsaRen.Windows.Reporting.Documents.Common;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Reads the logged-on school's saved report identity and turns it into the report engine's
/// <see cref="SchoolBranding"/>.
/// </summary>
/// <remarks>
/// The logo and profile are read once and cached, keyed by school, so a run that asks for branding
/// once per document does not re-read and re-parse the logo each time. <see cref="Invalidate"/>
/// drops the cache.
/// </remarks>
public sealed class SchoolBrandingProvider : ISchoolBrandingProvider
{
    private readonly ISchoolContext _context;
    private readonly ISchoolRepository _schools;
    private readonly ISchoolReportProfileRepository _profiles;
    private readonly ILogoService _logo;

    /// <summary>
    /// Holds one school at a time: a hit needs the id to match CurrentSchoolId at call time, so
    /// switching school forces a rebuild.
    /// </summary>
    private (long SchoolId, SchoolBranding Branding)? _cached;
    /// <summary>
    /// A semaphore rather than lock because the guarded section awaits, and lock cannot span an
    /// await.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SchoolBrandingProvider(
        ISchoolContext context,
        ISchoolRepository schools,
        ISchoolReportProfileRepository profiles,
        ILogoService logo)
    {
        _context = context;
        _schools = schools;
        _profiles = profiles;
        _logo = logo;
    }

    /// <summary>
    /// Only clears the entry, so the next GetAsync rereads all three sources.
    /// </summary>
    public void Invalidate() => _cached = null;

    public async Task<SchoolBranding> GetAsync()
    {
        var schoolId = _context.CurrentSchoolId;

        // Fast path without the gate; a cached entry is only ever replaced whole, so a reader sees
        // either the old tuple or the new one.
        if (_cached is { } hit && hit.SchoolId == schoolId)
            return hit.Branding;

        await _gate.WaitAsync();
        try
        {
            // Checked again under the gate: callers that queued while another caller was building
            // get that caller's result instead of reading the database again.
            if (_cached is { } again && again.SchoolId == schoolId)
                return again.Branding;

            // The three reads run one after another. If one throws, the finally below still
            // releases the gate and the previous cache entry stays.
            var school = await _schools.GetSchoolByIdAsync(schoolId);
            var profile = await _profiles.GetAsync(schoolId);
            var logoBytes = await _logo.GetBytesAsync(schoolId);

            var branding = Build(school, profile, schoolId, logoBytes);
            _cached = (schoolId, branding);
            return branding;
        }
        finally
        {
            _gate.Release();
        }
    }

    private SchoolBranding Build(School? school, SchoolReportProfile? profile, long schoolId, byte[]? logo)
    {
        // The defaults for the school's level first; a saved profile overrides country, motto and
        // ministry only where it holds a value.
        var government = GovernmentBlockDefaults.For(school?.Level);

        if (profile is not null)
        {
            // Or keeps the default when the saved value is blank or whitespace. For example, Or("
            // ", "A") gives "A" and Or("B", "A") gives "B".
            government.CountryEn = Or(profile.CountryEn, government.CountryEn);
            government.CountryFr = Or(profile.CountryFr, government.CountryFr);
            government.NationalMottoEn = Or(profile.NationalMottoEn, government.NationalMottoEn);
            government.NationalMottoFr = Or(profile.NationalMottoFr, government.NationalMottoFr);
            government.MinistryEn = Or(profile.MinistryEn, government.MinistryEn);
            government.MinistryFr = Or(profile.MinistryFr, government.MinistryFr);

            // The delegations are taken as saved, so a blank does not restore a default value an
            // administrator cleared.
            government.RegionalDelegationEn = profile.RegionalDelegationEn;
            government.RegionalDelegationFr = profile.RegionalDelegationFr;
            government.DivisionalDelegationEn = profile.DivisionalDelegationEn;
            government.DivisionalDelegationFr = profile.DivisionalDelegationFr;
        }

        // A school that never saved a profile still prints from its school record.
        var identity = new SchoolIdentity
        {
            Name = school?.SchoolName ?? _context.CurrentSchoolName,
            NameFr = profile?.SchoolNameFr,
            ShortName = Or(profile?.ShortName, school?.SchoolCode),
            Motto = school?.Motto,
            Address = school?.Address,
            PostalBox = profile?.PostalBox,
            Phone = school?.Telephone,
            Email = school?.Email,
            Website = profile?.Website,
            BankDetails = profile?.BankDetails,
            Bank = new SchoolBankAccount
            {
                BankName = profile?.BankName,
                Branch = profile?.BankBranch,
                Address = profile?.BankAddress,
                AccountName = profile?.BankAccountName,
                AccountNumber = profile?.BankAccountNumber,
                Swift = profile?.BankSwift,
            },
            RegistrationNumber = school?.RegistrationNumber,
            TaxCode = school?.TaxCode,
            Level = school?.Level ?? "Secondary",
            Government = government,

            Logo = logo is { Length: > 0 }
                ? ReportImage.FromBytes(logo, $"school-logo:{PhotoFolder.Hash(logo)}")
                : null,
            Emblem = EmblemOf(profile, schoolId),

            Letterhead = new LetterheadOptions
            {
                ShowMotto = profile?.LetterheadShowMotto ?? true,
                ShowContacts = profile?.LetterheadShowContacts ?? true,
                ShowRegistration = profile?.LetterheadShowRegistration ?? true,
                ShowDelegations = profile?.LetterheadShowDelegations ?? true,
            },
        };

        // Theme values come only from the profile, so with no profile every field is null.
        var theme = new ThemeDefinition
        {
            Primary = profile?.ThemePrimary,
            Accent = profile?.ThemeAccent,
            HeadingFont = profile?.HeadingFont,
            BodyFont = profile?.BodyFont,
        };

        return new SchoolBranding(identity, theme);
    }

    /// <summary>
    /// Returns null when the profile is missing, the text is blank, it is not valid Base64, or it
    /// decodes to no bytes. Only FormatException is caught, so other exceptions propagate.
    /// </summary>
    private static ReportImage? EmblemOf(SchoolReportProfile? profile, long schoolId)
    {
        if (string.IsNullOrWhiteSpace(profile?.EmblemImage))
            return null;

        try
        {
            var bytes = Convert.FromBase64String(profile.EmblemImage);

            // Keyed by the profile's row version, so a newly saved emblem gets a new key.
            return bytes.Length == 0
                ? null
                : ReportImage.FromBytes(bytes, FormattableString.Invariant($"school-emblem:{schoolId}:{profile.RowVersion}"));
        }
        catch (FormatException)
        {
            // A corrupt emblem must not stop the report.
            return null;
        }
    }

    /// <summary>
    /// With both arguments blank it returns the fallback, which may itself be null.
    /// </summary>
    private static string? Or(string? value, string? fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}
