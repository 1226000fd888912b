/*
 * Resolves and holds the signed-in user's school scope. InitializeAsync runs three queries in
 * order: the current academic year, then the school's active registration for that year, then the
 * school's details. It throws InvalidOperationException at the first query that finds nothing.
 * Only after all three succeed are the fields written and IsInitialized set. Every Current* getter
 * therefore throws until a successful InitializeAsync, and again after Clear.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Holds the authenticated user's school scope, resolved after login.
/// Fails fast when required scoping cannot be established.
/// </summary>
public class SchoolContext : ISchoolContext
{
    private readonly IDataAccess _dataAccess;
    /// <summary>
    /// Every query goes to the connection named Default on the injected data access.
    /// </summary>
    private const string ConnName = "Default";

    private long _schoolId;
    private long _academicYearId;
    private string _schoolName = string.Empty;
    private string _schoolCode = string.Empty;
    private string _schoolAddress = string.Empty;
    private string _academicYearName = string.Empty;
    private DateTime _yearStart;
    private DateTime _yearEnd;

    /// <summary>
    /// The flag every getter checks. It is set only at the very end of a successful InitializeAsync
    /// and reset only by Clear.
    /// </summary>
    public bool IsInitialized { get; private set; }

    /// <summary>The authenticated session's active school.</summary>
    public long CurrentSchoolId
    {
        get { ThrowIfNotInitialized(); return _schoolId; }
    }

    /// <summary>The current / active academic year for the database.</summary>
    public long CurrentAcademicYearId
    {
        get { ThrowIfNotInitialized(); return _academicYearId; }
    }

    public string CurrentSchoolName
    {
        get { ThrowIfNotInitialized(); return _schoolName; }
    }

    public string CurrentSchoolCode
    {
        get { ThrowIfNotInitialized(); return _schoolCode; }
    }

    public string CurrentSchoolAddress
    {
        get { ThrowIfNotInitialized(); return _schoolAddress; }
    }

    public string CurrentAcademicYearName
    {
        get { ThrowIfNotInitialized(); return _academicYearName; }
    }

    public DateTime CurrentYearStart
    {
        get { ThrowIfNotInitialized(); return _yearStart; }
    }

    public DateTime CurrentYearEnd
    {
        get { ThrowIfNotInitialized(); return _yearEnd; }
    }

    public SchoolContext(IDataAccess dataAccess)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
    }

    /// <summary>
    /// Resolves the academic year for this database (server-wide) and school
    /// registration for the signed-in user's school scope.
    /// Throws <see cref="InvalidOperationException"/> on failure.
    /// </summary>
    public async Task InitializeAsync(long schoolId)
    {
        // Zero and negative ids are rejected before any query runs.
        if (schoolId <= 0)
            throw new ArgumentException("SchoolId must be greater than zero.", nameof(schoolId));

        // Step 1: academic year is server-wide — find the one marked IsCurrent
        const string currentYearSql = @"
            SELECT Id, AcademicYear AS AcademicYearName, YearStart, YearEnd, IsRegistered, IsCurrent
            FROM academicyears
            WHERE IsCurrent = 1
            LIMIT 1;";

        // The year query takes no parameters, so an empty anonymous object is passed. If several
        // rows are marked IsCurrent, LIMIT 1 picks one with no ordering.
        var years = await _dataAccess.LoadDataAsync<CurrentAcademicYearDto, object>(
            currentYearSql, new { }, ConnName);

        var currentYear = years.FirstOrDefault();
        if (currentYear is null)
            throw new InvalidOperationException(
                "No active academic year is configured. Please set an academic year as current in the system.");

        // Step 2: school must be registered and active for this academic year
        const string registrationSql = @"
            SELECT Id, SchoolId, AcademicYearId, IsRegistered, IsActive, LicenceCode
            FROM schoolregistration
            WHERE SchoolId = @SchoolId
              AND AcademicYearId = @AcademicYearId
              AND IsRegistered = 1
              AND IsActive = 1
            LIMIT 1;";

        // The registration lookup uses the year id found in step 1, so a school registered only
        // for an earlier year fails here.
        var registrations = await _dataAccess.LoadDataAsync<SchoolRegistrationDto, object>(
            registrationSql,
            new { SchoolId = schoolId, AcademicYearId = currentYear.Id },
            ConnName);

        if (registrations.FirstOrDefault() is null)
            throw new InvalidOperationException(
                $"This school is not registered or not active for the current academic year ({currentYear.AcademicYearName}). Please contact your administrator to activate the school registration.");

        // Step 3: fetch school name / code / address for letterheads & report headers
        const string schoolSql = @"
            SELECT Id, SchoolName, SchoolCode, Address
            FROM schools
            WHERE Id = @SchoolId AND IsActive = 1
            LIMIT 1;";

        var school = (await _dataAccess.LoadDataAsync<SchoolNameDto, object>(
            schoolSql, new { SchoolId = schoolId }, ConnName)).FirstOrDefault();

        if (school is null)
            throw new InvalidOperationException("This school was not found or is inactive.");

        // All fields are assigned together after every check has passed. If a later call throws
        // part way, nothing here is overwritten, so a context that was already initialized keeps
        // its previous school and year and IsInitialized stays true.
        _schoolId          = schoolId;
        _academicYearId    = currentYear.Id;
        _schoolName        = school.SchoolName;
        _schoolCode        = school.SchoolCode;
        _schoolAddress     = school.Address;
        _academicYearName  = currentYear.AcademicYearName;
        _yearStart         = currentYear.YearStart;
        _yearEnd           = currentYear.YearEnd;
        IsInitialized      = true;
    }

    /// <summary>Clears current-school scope (logout or school switch).</summary>
    public void Clear()
    {
        // Resets every field to its empty value and clears the flag, after which every Current*
        // getter throws until InitializeAsync succeeds again.
        _schoolId          = 0;
        _academicYearId    = 0;
        _schoolName        = string.Empty;
        _schoolCode        = string.Empty;
        _schoolAddress     = string.Empty;
        _academicYearName  = string.Empty;
        _yearStart         = default;
        _yearEnd           = default;
        IsInitialized      = false;
    }

    private void ThrowIfNotInitialized()
    {
        if (!IsInitialized)
            throw new InvalidOperationException(
                "School context has not been initialized. Call InitializeAsync after authentication.");
    }

    /// <summary>
    /// Dapper maps columns to properties by name, which is why the year query aliases AcademicYear
    /// as AcademicYearName.
    /// </summary>
    private sealed class CurrentAcademicYearDto
    {
        public long Id { get; set; }
        public string AcademicYearName { get; set; } = string.Empty;
        public DateTime YearStart { get; set; }
        public DateTime YearEnd { get; set; }
        public bool IsRegistered { get; set; }
        public bool IsCurrent { get; set; }
    }

    private sealed class SchoolRegistrationDto
    {
        public long Id { get; set; }
        public long SchoolId { get; set; }
        public long AcademicYearId { get; set; }
        public bool IsRegistered { get; set; }
        public bool IsActive { get; set; }
        public string? LicenceCode { get; set; }
    }

    /// <summary>
    /// Only the name, code and address are copied into the context; the stored school id comes from
    /// the schoolId argument, not from this row.
    /// </summary>
    private sealed class SchoolNameDto
    {
        public long Id { get; set; }
        public string SchoolName { get; set; } = string.Empty;
        public string SchoolCode { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
    }
}
