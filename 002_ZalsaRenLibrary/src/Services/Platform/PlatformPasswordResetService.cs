/*
 * Resets passwords for up to MostAtOnce school user accounts in one call and returns one
 * IssuedPasswordRow per requested id. The ids are cleaned first. The directory repository then
 * supplies each account's school and identity in a single read. Each account with a school gets a
 * new temporary password, hashed and saved through the user repository. Any row that fails carries
 * Problem instead of TempPassword. Ids the directory did not return are appended as "No such
 * account." rows.
 */
using ZalsaRen.Library.Models.DTOs.Platform;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Repositories.Platform;

namespace ZalsaRen.Library.Services.Platform;

/// <summary>
/// Issues a fresh password for the chosen accounts and says, for each one, who holds it. The new
/// password replaces the old one at once and is kept nowhere, so the sheet this hands back is the only
/// record of it.
/// </summary>
public sealed class PlatformPasswordResetService : IPlatformPasswordResetService
{
    private readonly IPlatformUserRepository _directory;
    private readonly IUserRepository         _users;
    /// <summary>
    /// This is an optional callback in place of a logger. When it is null, per-account failures are
    /// only reported on the row.
    /// </summary>
    private readonly Action<string, Exception>? _log;

    public PlatformPasswordResetService(IPlatformUserRepository directory,
                                        IUserRepository users,
                                        Action<string, Exception>? log = null)
    {
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        _users     = users     ?? throw new ArgumentNullException(nameof(users));
        _log       = log;
    }

    /// <inheritdoc />
    public int MostAtOnce => 100;

    /// <inheritdoc />
    public async Task<IReadOnlyList<IssuedPasswordRow>> ResetAsync(IReadOnlyList<long> userIds)
    {
        // Null, non-positive and repeated ids are dropped. For example, [5, 5, 0, -2, 7] becomes
        // [5, 7].
        var ids = (userIds ?? Array.Empty<long>()).Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return Array.Empty<IssuedPasswordRow>();
        // The limit applies after cleaning, so 120 entries holding 100 distinct ids still pass.
        if (ids.Count > MostAtOnce)
            throw new ArgumentException($"That is {ids.Count} accounts. Reset at most {MostAtOnce} at a time.", nameof(userIds));

        // One read settles everything that can go wrong before any account is touched.
        IReadOnlyList<IssuedPasswordRow> accounts = await _directory.GetForPasswordResetAsync(ids);

        var issued = new List<IssuedPasswordRow>(ids.Count);
        foreach (IssuedPasswordRow row in accounts)
        {
            // Rows without a school are reported back without attempting any change.
            if (row.SchoolId <= 0)
            {
                row.Problem = "This account belongs to no active school, so there is nowhere to record the change.";
                issued.Add(row);
                continue;
            }

            try
            {
                string temp = TemporaryPassword.Generate(10);
                var (hash, salt) = AuthenticationService.HashPassword(temp);

                // Set through the school's own account store.
                await _users.SetPasswordAsync(row.SchoolId, row.UserId, hash, salt, true);

                // Set only after the save succeeds, so a row never shows a password that was not
                // stored.
                row.TempPassword = temp;
            }
            catch (Exception ex)
            {
                _log?.Invoke($"Resetting the password for user {row.UserId} failed.", ex);
                row.Problem = "The change could not be saved.";
            }

            // Failed and successful rows alike are added, keeping one row per account the
            // directory returned.
            issued.Add(row);
        }

        // Any chosen identifier that matched nothing is reported too, so the list of passwords accounts
        // for every account that was asked for.
        foreach (long id in ids.Where(id => issued.All(r => r.UserId != id)))
            issued.Add(new IssuedPasswordRow { UserId = id, UserName = id.ToString(), Problem = "No such account." });

        return issued;
    }
}
