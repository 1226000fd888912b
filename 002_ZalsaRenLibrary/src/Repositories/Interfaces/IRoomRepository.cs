/*
 * Declares school-scoped CRUD for the rooms a school schedules into. Insert returns the new id;
 * update and delete return whether they applied.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for the physical rooms/venues a school schedules into.
    /// Implementation: RoomRepository.cs (Dapper.SqlMapper). No SQL outside it.
    /// </summary>
    public interface IRoomRepository
    {
        Task<IEnumerable<Room>> GetAllAsync(long schoolId);
        Task<Room?> GetByIdAsync(long schoolId, long id);
        Task<long> InsertAsync(long schoolId, Room entity);
        Task<bool> UpdateAsync(long schoolId, Room entity);
        Task<bool> DeleteAsync(long schoolId, long id);
    }
}
