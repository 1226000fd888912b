namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for school_settings: the generic school → code → value table.
    /// Values are opaque TEXT — the reader casts by code.
    /// </summary>
    public interface ISchoolSettingRepository
    {
        /// <summary>All of one school's settings as a code → value dictionary.</summary>
        Task<IReadOnlyDictionary<string, string>> GetAllAsync(long schoolId);

        /// <summary>One setting's value, or null if the school hasn't set it.</summary>
        Task<string?> GetAsync(long schoolId, string key);

        /// <summary>Insert or update one setting.</summary>
        Task SetAsync(long schoolId, string key, string value, long? updatedBy = null);
    }
}
