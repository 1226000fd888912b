/*
 * Test support: a new local school database (the encrypted SQLite file DatabaseHelper keeps under the
 * local application data folder), in a temporary folder of its own, with the container the desktop
 * builds from it. The school, its current year and an administrator are written straight into the
 * file (the licence check stays in force, so tests begin behind it) and the administrator signs in.
 * DatabaseHelper and the photo folders follow the process-wide environment, so tests run one at a time.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Infrastructure.Licensing;
using ZalsaRen.Library.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZalsaRen.Tests.Support;

public sealed class LocalSchool : IDisposable
{
    public const string DatabasePassword = "local-db-pass";
    public const string AdminUserName = "admin";
    public const string AdminPassword = "Admin#2026";
    public const long SchoolId = 1, YearId = 3, AdminId = 1;

    /// <summary>HOME and XDG_DATA_HOME as the test run started, before any LocalSchool pointed them at its folder.</summary>
    public static Dictionary<string, string?>? OriginalEnvironment { get; private set; }

    public string Folder { get; }
    public string ConnectionString { get; }
    public ServiceProvider Services { get; }

    /// <param name="school">false leaves the file as a new installation has it (no school, no user).</param>
    /// <param name="settings">configuration keys added to or replacing the defaults.</param>
    /// <param name="ordinal">the administrator's writer slot, which is also this device's (sync tests use several).</param>
    public LocalSchool(bool school = true, IDictionary<string, string?>? settings = null, int ordinal = 1)
    {
        OriginalEnvironment ??= new[] { "HOME", "XDG_DATA_HOME" }.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        Folder = Directory.CreateTempSubdirectory("zalsaren-").FullName;
        Environment.SetEnvironmentVariable("HOME", Folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Folder, "data")).FullName);
        DatabaseHelper.InitializeDatabase(DatabasePassword);
        ConnectionString = DatabaseHelper.BuildConnectionString(DatabasePassword);

        var values = new Dictionary<string, string?>
        {
            ["ConnectionStrings:Default"] = ConnectionString,
            ["Database:Password"] = DatabasePassword,
            ["School:UtcOffsetHours"] = "1",
            ["SyncSettings:DeviceId"] = "test-device-" + ordinal,
            ["DocumentVerification:BaseUrl"] = "https://verify.zalsaren.test",
        };
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>()) values[key] = value;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        Services = new ServiceCollection().AddSingleton<IConfiguration>(configuration).AddLogging().AddSqliteDataAccess(configuration)
            .AddLicensingAndProvisioning().BuildServiceProvider();
        if (!school) return;

        var (hash, salt) = PasswordHasher.Hash(AdminPassword);
        Execute("""
            INSERT INTO schools (Id, SchoolCode, SchoolName, IsActive, Level) VALUES (1, 'TST01', 'Test School', 1, 'Secondary');
            UPDATE academicyears SET IsCurrent = 1, IsRegistered = 1 WHERE Id = 3;
            INSERT INTO schoolregistration (Id, SchoolId, AcademicYearId, IsRegistered, IsActive) VALUES (1, 1, 3, 1, 1);
            INSERT INTO users (Id, UserName, PasswordHash, PasswordSalt, FirstName, LastName, IsActive)
                VALUES (1, 'admin', @hash, @salt, 'Ada', 'Admin', 1);
            INSERT INTO userschools (Id, UserId, SchoolId, AcademicYearId, IsActive, IsDefaultSchool, WriterOrdinal) VALUES (1, 1, 1, 3, 1, 1, @ordinal);
            INSERT INTO userschoolroles (Id, UserSchoolId, RoleId) VALUES (1, 1, 2);
            """, new { hash, salt, ordinal });
        var signIn = Get<IAuthenticationService>().LoginAsync(AdminUserName, AdminPassword).GetAwaiter().GetResult();
        if (!signIn.IsSuccess) throw new InvalidOperationException("Test sign-in failed: " + signIn.ErrorMessage);
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A service the desktop registers by its class (AddSingleton&lt;I, T&gt;), built the same way.</summary>
    public T Create<T>() where T : notnull => ActivatorUtilities.CreateInstance<T>(Services);

    /// <summary>
    /// Department SCI, option GEN, classes F1 (Form 1) and F2, subjects MATH (coefficient 4) and ENG
    /// (2) registered to F1 out of 20, students Alice and Bob in F1 this year, a first term with one
    /// exam (Sequence 1, out of 20) registered to F1. Ids are those of <see cref="Seeded"/>.
    /// </summary>
    public LocalSchool WithClass()
    {
        Execute(Seeded.ClassSql);
        return this;
    }

    /// <summary>Form 1's fee and the accounts behind it (<see cref="Seeded.FeesSql"/>), after <see cref="WithClass"/>.</summary>
    public LocalSchool WithFees()
    {
        Execute(Seeded.FeesSql);
        return this;
    }

    /// <summary>Tom Teacher on the payroll (<see cref="Seeded.MathsTeacherSql"/>, <see cref="Seeded.PayrollSql"/>), after <see cref="WithClass"/>.</summary>
    public LocalSchool WithPayroll()
    {
        Execute(Seeded.MathsTeacherSql + Seeded.PayrollSql);
        return this;
    }

    /// <summary>Alice's and Bob's marks in both subjects for the exam (<see cref="Seeded.MarksSql"/>), after <see cref="WithClass"/>.</summary>
    public LocalSchool WithMarks(double? aliceMaths, double? aliceEnglish, double? bobMaths, double? bobEnglish)
    {
        Execute(Seeded.MarksSql, new { aliceMaths, aliceEnglish, bobMaths, bobEnglish });
        return this;
    }

    /// <summary>Straight SQL on the school's file, to arrange data or read a result.</summary>
    public int Execute(string sql, object? args = null)
    {
        using var connection = new SqliteConnection(ConnectionString);
        return connection.Execute(sql, args);
    }

    public T Scalar<T>(string sql, object? args = null)
    {
        using var connection = new SqliteConnection(ConnectionString);
        return connection.ExecuteScalar<T>(sql, args)!;
    }

    public List<T> Query<T>(string sql, object? args = null)
    {
        using var connection = new SqliteConnection(ConnectionString);
        return connection.Query<T>(sql, args).ToList();
    }

    public void Dispose()
    {
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}

/// <summary>The rows LocalSchool's With... methods write (plain SQL that MariaDB runs too), and their ids.</summary>
public static class Seeded
{
    public const long Department = 11, Option = 21, Form1 = 31, Form2 = 32, Maths = 41, English = 42,
        MathsInForm1 = 51, EnglishInForm1 = 52, Alice = 61, Bob = 62, Term = 81, Exam = 91,
        TeacherUser = 2, Teacher = 201, Cash = 501, Salaries = 502, TuitionAccount = 503, Tuition = 521, Period = 631;

    /// <summary>What <see cref="LocalSchool.WithClass"/> writes.</summary>
    public const string ClassSql = """
        INSERT INTO departments (Id, SchoolId, DepartmentCode, DepartmentName) VALUES (11, 1, 'SCI', 'Science');
        INSERT INTO options (Id, SchoolId, DepartmentId, OptionCode, OptionName) VALUES (21, 1, 11, 'GEN', 'General');
        INSERT INTO classes (Id, SchoolId, OptionId, ClassCode, ClassName) VALUES (31, 1, 21, 'F1', 'Form 1'), (32, 1, 21, 'F2', 'Form 2');
        INSERT INTO subjects (Id, SchoolId, OptionId, SubjectCode, SubjectTitle, Coefficient, TotalMark) VALUES (41, 1, 21, 'MATH', 'Mathematics', 4, 20), (42, 1, 21, 'ENG', 'English', 2, 20);
        INSERT INTO subjectregistration (Id, SchoolId, ClassId, SubjectId, Coefficient, TotalMark) VALUES (51, 1, 31, 41, 4, 20), (52, 1, 31, 42, 2, 20);
        INSERT INTO students (Id, SchoolId, StudentCode, FirstName, LastName, Gender) VALUES (61, 1, 'S1', 'Alice', 'Abena', 'Female'), (62, 1, 'S2', 'Bob', 'Bello', 'Male');
        INSERT INTO studentregistration (Id, SchoolId, AcademicYearId, ClassId, StudentId) VALUES (71, 1, 3, 31, 61), (72, 1, 3, 31, 62);
        INSERT INTO sessions (Id, SchoolId, AcademicYearId, SessionName, SessionCode) VALUES (81, 1, 3, 'First Term', 'T1');
        INSERT INTO examinations (Id, SchoolId, SessionId, ExamCode, ExamName, ExamTotal) VALUES (91, 1, 81, 'SEQ1', 'Sequence 1', 20);
        INSERT INTO examregistration (Id, SchoolId, ClassId, ExamId) VALUES (101, 1, 31, 91);
        """;

    /// <summary>User 2 'teach' (Tom Teacher, male), employee 201 in the Science department, teaching Maths in Form 1.</summary>
    public const string MathsTeacherSql = """
        INSERT INTO users (Id, UserName, PasswordHash, PasswordSalt, FirstName, LastName, Gender, IsActive) VALUES (2, 'teach', 'x', 'y', 'Tom', 'Teacher', 'Male', 1);
        INSERT INTO userschools (Id, UserId, SchoolId, AcademicYearId, IsActive, IsDefaultSchool) VALUES (2, 2, 1, 3, 1, 1);
        INSERT INTO employees (Id, SchoolId, UserSchoolId, DepartmentId, AcademicYearId, IsActive) VALUES (201, 1, 2, 11, 3, 1);
        INSERT INTO subjectteachers (Id, SchoolId, AcademicYearId, ClassId, SubjectRegistrationId, EmployeeId, IsMainTeacher) VALUES (301, 1, 3, 31, 51, 201, 1);
        """;

    /// <summary>
    /// A Cash account 'Cash box', an Expense account 'Salaries' and a Revenue account 'Tuition income'
    /// (the types the desktop's forms list), the Tuition fee at 50,000 in Form 1 and 5,000 off it for Alice.
    /// </summary>
    public const string FeesSql = """
        INSERT INTO accounts (Id, SchoolId, AccountType, AccountCode, AccountName) VALUES (501, 1, 'Cash', 5710, 'Cash box'), (502, 1, 'Expense', 6610, 'Salaries'), (503, 1, 'Revenue', 7010, 'Tuition income');
        INSERT INTO fees (Id, SchoolId, AccountId, FeeCode, FeeName) VALUES (511, 1, 503, 'TUI', 'Tuition');
        INSERT INTO schoolfees (Id, SchoolId, AcademicYearId, ClassId, FeeId, FeeAmount) VALUES (521, 1, 3, 31, 511, 50000);
        INSERT INTO discounts (Id, SchoolId, AcademicYearId, ClassId, StudentId, SchoolFeeId, DiscountAmount) VALUES (531, 1, 3, 31, 61, 521, 5000);
        """;

    /// <summary>Grade G1 (100,000), a 10,000 transport allowance and 5% social security, employee 201 on G1, and October 2026's period.</summary>
    public const string PayrollSql = """
        INSERT INTO payrollgrades (Id, SchoolId, GradeCode, GradeName, BaseSalary) VALUES (601, 1, 'G1', 'Grade 1', 100000);
        INSERT INTO paycomponents (Id, SchoolId, ComponentCode, ComponentName, ComponentType, CalculationMethod, DefaultValue, SortOrder) VALUES
            (611, 1, 'TRN', 'Transport', 'Earning', 'Fixed', 10000, 1), (612, 1, 'SS', 'Social security', 'Deduction', 'PercentOfBase', 5, 2);
        INSERT INTO employeepayprofile (Id, SchoolId, EmployeeId, GradeId, EffectiveFrom) VALUES (621, 1, 201, 601, '2026-09-01');
        INSERT INTO payrollperiods (Id, SchoolId, PeriodYear, PeriodMonth, PeriodName, StartDate, EndDate) VALUES (631, 1, 2026, 10, 'October 2026', '2026-10-01', '2026-10-31');
        """;

    /// <summary>Alice and Bob enrolled in both subjects for the exam; a mark given (@aliceMaths ...) is approved, a missing one pending.</summary>
    public const string MarksSql = """
        INSERT INTO courseenrollment (Id, SchoolId, AcademicYearId, ClassId, SubjectId, ExamId, StudentId, TotalMark, StudentMark, MarkStatus) VALUES
            (1000, 1, 3, 31, 41, 91, 61, 20, @aliceMaths, CASE WHEN @aliceMaths IS NULL THEN 'Pending' ELSE 'Approved' END),
            (1001, 1, 3, 31, 42, 91, 61, 20, @aliceEnglish, CASE WHEN @aliceEnglish IS NULL THEN 'Pending' ELSE 'Approved' END),
            (1002, 1, 3, 31, 41, 91, 62, 20, @bobMaths, CASE WHEN @bobMaths IS NULL THEN 'Pending' ELSE 'Approved' END),
            (1003, 1, 3, 31, 42, 91, 62, 20, @bobEnglish, CASE WHEN @bobEnglish IS NULL THEN 'Pending' ELSE 'Approved' END);
        """;
}
