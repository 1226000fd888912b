/*
 * Personal WhatsApp numbers per user and school. The batch read is keyed by employee id rather
 * than user id, and SetAsync takes a nullable number and an optional id for the user making the
 * change.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>Per-user personal WhatsApp number.</summary>
public interface IUserWhatsAppRepository
{
    Task<string> GetAsync(long schoolId, long userId, CancellationToken ct = default);

    /// <summary>Reads the numbers for a batch of employees in one query,
    /// scoped to <paramref name="schoolId"/>.</summary>
    Task<IReadOnlyDictionary<long, string>> GetForEmployeesAsync(long schoolId, IReadOnlyCollection<long> employeeIds, CancellationToken ct = default);

    /// <summary>Stores the user's number.</summary>
    Task SetAsync(long schoolId, long userId, string? number, long? updatedBy, CancellationToken ct = default);
}
