/*
 * Sessions within one academic year: listing is per school and year, while writes take the school
 * with a session or its id.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces;

public interface ISessionRepository
{
    Task<List<Session>> GetSessionsByYearAsync(long schoolId, long academicYearId);
    Task<long>          InsertSessionAsync(long schoolId, Session session);
    Task<bool>          UpdateSessionAsync(long schoolId, Session session);
    Task<bool>          DeleteSessionAsync(long schoolId, long sessionId);
}
