/*
 * Defines the outcome of a super-admin sign-in check and a service that answers two school queries
 * through the injected data access layer on the Default connection. The factories set the fields:
 * Ok sets Success and User, while Fail and LockedOut leave Success false and set Message, and
 * LockedOut also carries the remaining time. AnySchoolExistsAsync counts rows in schools.
 * GetSchoolByIdAsync maps one row by Id and returns null when none matches.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Provisioning;


/// <summary>
/// Result of verifying the super-admin identity.
/// User is set only when Success is true.
/// LockoutRemaining is set only when a lockout is active.
/// </summary>
public sealed class SuperAdminVerifyResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    public User? User { get; init; }

    /// <summary>Non-null when this attempt triggered or is still within a lockout window.</summary>
    public TimeSpan? LockoutRemaining { get; init; }

    public static SuperAdminVerifyResult Ok(User user)
        => new() { Success = true, User = user };

    public static SuperAdminVerifyResult Fail(string message)
        => new() { Message = message };

    /// <summary>
    /// The message shows whole minutes with no decimals; for example, 100 seconds displays as 2.
    /// </summary>
    public static SuperAdminVerifyResult LockedOut(TimeSpan remaining)
        => new()
        {
            Message           = $"Too many failed attempts. Try again in {remaining.TotalMinutes:F0} minute(s).",
            LockoutRemaining  = remaining
        };
}


/// <summary>
/// Small school lookups used by bootstrap and account management.
/// </summary>
public sealed class SchoolInitializationService : ISchoolInitializationService
{
    private readonly IDataAccess _dataAccess;
    private const string ConnName = "Default";

    public SchoolInitializationService(IDataAccess dataAccess)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
    }

    /// <summary>True once any school exists.</summary>
    public async Task<bool> AnySchoolExistsAsync()
    {
        var result = await _dataAccess.LoadDataAsync<long, dynamic>(
            "SELECT COUNT(1) FROM schools;",
            new { },
            ConnName);
        // COUNT yields a single row, so FirstOrDefault returns the count, or 0 if no row comes
        // back.
        return result.FirstOrDefault() > 0;
    }

    public async Task<School?> GetSchoolByIdAsync(long schoolId)
    {
        var results = await _dataAccess.LoadDataAsync<School, dynamic>(
            @"SELECT Id, SchoolCode, SchoolName, Address, LogoUrl,
                                    RegistrationNumber, TaxCode, IsActive, Telephone, Email
                             FROM schools WHERE Id = @Id;",
            new { Id = schoolId },
            ConnName);
        return results.FirstOrDefault();
    }
}
