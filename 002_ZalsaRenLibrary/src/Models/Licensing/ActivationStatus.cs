/*
 * Names every result of validating an activation key: Success is zero, and each other member is
 * one specific reason validation failed.
 */
namespace ZalsaRen.Library.Models.Licensing;

/// <summary>
/// Outcome of an activation key validation attempt.
/// </summary>
public enum ActivationStatus
{
    Success,
    InvalidFormat,
    UnknownKeyId,
    BadSignature,
    Tampered,
    Expired,
    NotYetValid,
    AcademicYearNotFound,
    MissingOrdinal,
    DuplicateNonce,
    OrdinalAlreadyUsed,
    ClockTampered,
    DatabaseError,
    Unexpected
}
