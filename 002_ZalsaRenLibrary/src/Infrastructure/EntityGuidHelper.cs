/*
 * Creates and checks entity identifiers, treating the all-zero Guid.Empty as the only missing
 * value: EnsureGuid and GenerateGuid supply ids, IsValidGuid tests for empty, and ValidateGuid
 * throws on the same test.
 */
namespace ZalsaRen.Library.Infrastructure;

/// <summary>
/// Helper class for managing entity GUIDs across the application
/// </summary>
public static class EntityGuidHelper
{
    /// <summary>
    /// Ensures an entity has a valid non-empty GUID, generating one if needed
    /// </summary>
    /// <param name="currentGuid">The current GUID (may be empty)</param>
    /// <returns>A valid non-empty GUID</returns>
    public static Guid EnsureGuid(Guid currentGuid)
    {
        // A non-empty value comes back unchanged, so calling this again on a saved entity keeps
        // its id stable; only an empty id gets a fresh random one.
        return currentGuid == Guid.Empty ? Guid.NewGuid() : currentGuid;
    }

    /// <summary>
    /// Generates a new guid for a new entity
    /// </summary>
    /// <returns>A new valid GUID</returns>
    public static Guid GenerateGuid()
    {
        return Guid.NewGuid();
    }

    /// <summary>
    /// Validates that a guid is not empty
    /// </summary>
    /// <param name="guid">The GUID to validate</param>
    /// <returns>True if valid, false if empty</returns>
    public static bool IsValidGuid(Guid guid)
    {
        return guid != Guid.Empty;
    }

    /// <summary>
    /// Throws an exception if GUID is invalid (empty)
    /// </summary>
    /// <param name="guid">The GUID to validate</param>
    /// <param name="paramName">Name of the parameter for error message</param>
    /// <exception cref="ArgumentException">Thrown if GUID is empty</exception>
    public static void ValidateGuid(Guid guid, string paramName)
    {
        if (guid == Guid.Empty)
        {
            // paramName is used both as the message prefix and as the exception's ParamName, so
            // ValidateGuid(id, "studentId") reports "studentId cannot be an empty GUID.".
            throw new ArgumentException($"{paramName} cannot be an empty GUID.", paramName);
        }
    }
}
