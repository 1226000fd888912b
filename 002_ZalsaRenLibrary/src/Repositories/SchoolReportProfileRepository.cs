/*
 * Keeps one report and letterhead profile per school: bilingual country, ministry and delegation
 * texts, bank details, theme colours and fonts, letterhead switches and an emblem. Reads ignore
 * rows with DeletedAt set. GetOrCreateAsync inserts a bare row with RowVersion 1 when none exists,
 * so the form always has an Id to save against. UpdateAsync then writes every editable column and
 * raises RowVersion by one. Inserts and updates are logged for sync, and logging failures are
 * ignored.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Only GetOrCreateAsync inserts rows here, and no method deletes or sets DeletedAt.
/// </summary>
public class SchoolReportProfileRepository : ISchoolReportProfileRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";
    /// <summary>
    /// Used for the id generator and the sync log. The SQL strings spell the table name out, so a
    /// rename must change both.
    /// </summary>
    private const string Table = "schoolreportprofiles";

    // Explicit column list — adding a profile column means updating this constant and the model.
    private const string Columns = @"Id, SchoolId, SchoolNameFr, ShortName, PostalBox, Website, BankDetails,
        BankName, BankBranch, BankAddress, BankAccountName, BankAccountNumber, BankSwift,
        CountryEn, CountryFr, NationalMottoEn, NationalMottoFr, MinistryEn, MinistryFr,
        RegionalDelegationEn, RegionalDelegationFr, DivisionalDelegationEn, DivisionalDelegationFr,
        ThemePrimary, ThemeAccent, HeadingFont, BodyFont,
        LetterheadShowMotto, LetterheadShowContacts, LetterheadShowRegistration, LetterheadShowDelegations, EmblemImage,
        CreatedAt, UpdatedAt, DeletedAt, RowVersion";

    public SchoolReportProfileRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    /// <summary>Returns the school's report profile, or null if no row exists yet (use
    /// <see cref="GetOrCreateAsync"/> for the editable form, which always wants a row to bind).</summary>
    public async Task<SchoolReportProfile?> GetAsync(long schoolId)
    {
        // With no ORDER BY, if a school ever had two live rows, which one is returned is not
        // fixed.
        string sql = $@"SELECT {Columns} FROM schoolreportprofiles WHERE SchoolId = @SchoolId AND DeletedAt IS NULL;";
        var results = await _dataAccess.LoadDataAsync<SchoolReportProfile, object>(sql, new { SchoolId = schoolId }, ConnName);
        return System.Linq.Enumerable.FirstOrDefault(results);
    }

    /// <summary>Returns the school's report profile, creating an empty row on first call so the
    /// settings UI can always bind a non-null model without a separate "does one exist?" check.
    /// The created row is logged for sync like any other insert.</summary>
    public async Task<SchoolReportProfile> GetOrCreateAsync(long schoolId)
    {
        // A soft-deleted profile is not found here, so a new row is created next to it.
        var existing = await GetAsync(schoolId);
        if (existing != null) return existing;

        // Only Id, SchoolId, the two timestamps and RowVersion are inserted. Every other column
        // takes the table's default, while the returned object keeps the model's defaults.
        var profile = new SchoolReportProfile
        {
            SchoolId = schoolId,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            RowVersion = 1
        };
        profile.Id = await _idGenerator.NextIdAsync(Table, schoolId);

        string sql = @"
            INSERT INTO schoolreportprofiles (Id, SchoolId, CreatedAt, UpdatedAt, RowVersion)
            VALUES (@Id, @SchoolId, @CreatedAt, @UpdatedAt, @RowVersion);";
        await _dataAccess.SaveDataAsync(sql, profile, ConnName);
        try { await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, profile.Id, profile); } catch { }

        return profile;
    }

    public async Task<bool> UpdateAsync(long schoolId, SchoolReportProfile profile)
    {
        if (profile == null) throw new ArgumentNullException(nameof(profile));
        // The Id must already exist, for example from GetOrCreateAsync, because this method never
        // inserts.
        if (profile.Id <= 0) throw new ArgumentException("Invalid Id.", nameof(profile));

        profile.SchoolId = schoolId;
        profile.UpdatedAt = DateTime.UtcNow;
        // The version is raised on the passed object before saving, for example from 1 to 2. The
        // WHERE matches only Id and SchoolId, not the previous RowVersion, and the object is
        // changed even if no row matches.
        profile.RowVersion += 1;

        // CreatedAt and DeletedAt are not in the SET list, so a soft-deleted row stays hidden from
        // GetAsync after an update.
        string sql = @"
            UPDATE schoolreportprofiles
            SET SchoolNameFr = @SchoolNameFr, ShortName = @ShortName, PostalBox = @PostalBox,
                Website = @Website, BankDetails = @BankDetails,
                BankName = @BankName, BankBranch = @BankBranch, BankAddress = @BankAddress,
                BankAccountName = @BankAccountName, BankAccountNumber = @BankAccountNumber,
                BankSwift = @BankSwift,
                CountryEn = @CountryEn, CountryFr = @CountryFr,
                NationalMottoEn = @NationalMottoEn, NationalMottoFr = @NationalMottoFr,
                MinistryEn = @MinistryEn, MinistryFr = @MinistryFr,
                RegionalDelegationEn = @RegionalDelegationEn, RegionalDelegationFr = @RegionalDelegationFr,
                DivisionalDelegationEn = @DivisionalDelegationEn, DivisionalDelegationFr = @DivisionalDelegationFr,
                ThemePrimary = @ThemePrimary, ThemeAccent = @ThemeAccent,
                HeadingFont = @HeadingFont, BodyFont = @BodyFont,
                LetterheadShowMotto = @LetterheadShowMotto, LetterheadShowContacts = @LetterheadShowContacts,
                LetterheadShowRegistration = @LetterheadShowRegistration, LetterheadShowDelegations = @LetterheadShowDelegations,
                EmblemImage = @EmblemImage,
                UpdatedAt = @UpdatedAt, RowVersion = @RowVersion
            WHERE Id = @Id AND SchoolId = @SchoolId;";

        await _dataAccess.SaveDataAsync(sql, profile, ConnName);
        try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, profile.Id, profile); } catch { }

        // Returns true whether or not a row matched.
        return true;
    }
}
