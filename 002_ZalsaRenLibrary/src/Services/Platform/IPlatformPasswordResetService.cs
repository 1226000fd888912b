using System.Collections.Generic;
using System.Threading.Tasks;
using ZalsaRen.Library.Models.DTOs.Platform;

namespace ZalsaRen.Library.Services.Platform;

/// <summary>Mints new passwords for users of a server the admin connects to.
/// It is the one platform call that produces something worth copying — a temporary password the admin
/// must hand over before it goes stale.</summary>
public interface IPlatformPasswordResetService
{
    /// <summary>How many users a single call from this service will name, and so how many rows may come back —
    /// one per user. Callers chunk with this number rather than asking the server's constant.</summary>
    int MostAtOnce { get; }

    /// <summary>Resets the given users — everyone at once, dealt as one batch, when there are that many or
    /// fewer, otherwise as several reported apiece rather than one refused whole.</summary>
    Task<IReadOnlyList<IssuedPasswordRow>> ResetAsync(IReadOnlyList<long> userIds);
}
