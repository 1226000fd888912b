/*
 * String key-value preferences per user and school; SetAsync accepts a null value, and GetAsync
 * may return null.
 */
namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>Per-user UI preferences stored in the school database.</summary>
public interface IUserPreferenceRepository
{
    Task<IReadOnlyDictionary<string, string>> GetAllAsync(long schoolId, long userId);
    Task<string?> GetAsync(long schoolId, long userId, string key);
    Task SetAsync(long schoolId, long userId, string key, string? value);
}
