/*
 * The licence key's parts: the payload the issuer encrypts (school, academic year, the licensed user
 * and their writer ordinal, nonce and validity), the signed envelope that carries it, the request
 * file a computer sends to ask for one, and the results of checking and applying a key.
 */
namespace ZalsaRen.Library.Models.Licensing;

/// <summary>The signed outer form of a key; every field but Signature is covered by it.</summary>
public sealed class ActivationEnvelope
{
    public int Version { get; set; }
    public string Algorithm { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
    public string Salt { get; set; } = string.Empty;
    public string Iv { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;
    public string Data { get; set; } = string.Empty;
    public string? Signature { get; set; }
}

/// <summary>What a key grants once decrypted.</summary>
public sealed class ActivationPayload
{
    public long SchoolId { get; set; }
    public string? SchoolCode { get; set; }
    public string SchoolName { get; set; } = string.Empty;
    public string? Address { get; set; }
    public long AcademicYearId { get; set; }
    public string? AcademicYearName { get; set; }
    public int WriterOrdinal { get; set; }
    public LicensedUser User { get; set; } = new();
    public Guid Nonce { get; set; }
    public DateTime IssuedAtUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
}

/// <summary>The one user account a key brings to this computer.</summary>
public sealed class LicensedUser
{
    public long Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string PasswordSalt { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public List<long> RoleIds { get; set; } = new();
}

/// <summary>A computer's request for a key.</summary>
public sealed class ActivationRequest
{
    public int Version { get; set; }
    public string ExpectedKid { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public ActivationPayload? Payload { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>The outcome of decoding and verifying a key.</summary>
public sealed class ActivationKeyInfo
{
    public ActivationStatus Status { get; private init; }
    public string? Message { get; private init; }
    public ActivationPayload? Payload { get; private init; }
    public string? Fingerprint { get; private init; }
    public bool IsValid => Status == ActivationStatus.Success;

    public static ActivationKeyInfo Ok(ActivationPayload payload, string fingerprint) =>
        new() { Status = ActivationStatus.Success, Payload = payload, Fingerprint = fingerprint };

    public static ActivationKeyInfo Fail(ActivationStatus status, string message) =>
        new() { Status = status, Message = message };
}

/// <summary>The outcome of applying a key to this computer.</summary>
public sealed class ActivationResult
{
    public ActivationStatus Status { get; private init; }
    public string? Message { get; private init; }
    public long SchoolId { get; private init; }
    public long AcademicYearId { get; private init; }
    public string? Fingerprint { get; private init; }
    public bool IsSuccess => Status == ActivationStatus.Success;

    public static ActivationResult Ok(long schoolId, long academicYearId, string fingerprint) =>
        new() { Status = ActivationStatus.Success, SchoolId = schoolId, AcademicYearId = academicYearId, Fingerprint = fingerprint };

    public static ActivationResult Fail(ActivationStatus status, string message) =>
        new() { Status = status, Message = message };
}
