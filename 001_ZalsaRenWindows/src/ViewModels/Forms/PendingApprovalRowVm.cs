/*
 * Flattens a pending sign-up or an open role request into one table row, told apart by the Kind
 * string. All fields are set through init, and Kind, the ids, FullName and UserName are required.
 * KindLabel, RequestedAtDisplay and Initials are computed on every read from those fields. A
 * RequestedAt left unset stays at DateTime.MinValue and shows as an em-dash.
 */
using System.Globalization;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Unified row VM for the "To approve" section. Rows come from either
/// the pending-signups list or the open-role-requests list; the
/// <see cref="Kind"/> discriminator tells them apart. Display fields
/// are pre-rendered so the unified table doesn't need a per-row
/// converter.
/// </summary>
public sealed class PendingApprovalRowVm : ViewModelBase
{
    /// <summary>Either "Signup" or "RoleRequest". Drives badge
    /// rendering.</summary>
    public required string Kind { get; init; }

    /// <summary>User id for the row's subject.</summary>
    public required long UserId { get; init; }

    /// <summary>UserSchool id this row's actions target.</summary>
    public required long UserSchoolId { get; init; }

    /// <summary>Pre-rendered "First Last" display name.</summary>
    public required string FullName { get; init; }

    /// <summary>Username (username / email login).</summary>
    public required string UserName { get; init; }

    /// <summary>Email if any.</summary>
    public string? Email { get; init; }

    /// <summary>Application id when this row is a signup; null for
    /// role requests.</summary>
    public long? ApplicationId { get; init; }

    /// <summary>Role id of the requested role when this row is a
    /// role-request; null for signups.</summary>
    public long? RequestedRoleId { get; init; }

    /// <summary>Pre-rendered requested role name for the role-request
    /// badge; null for signups.</summary>
    public string? RequestedRoleName { get; init; }

    /// <summary>Optional context note for the admin.</summary>
    public string? Note { get; init; }

    /// <summary>Submission timestamp. UTC; rendered in local time by
    /// <see cref="RequestedAtDisplay"/>.</summary>
    public DateTime RequestedAt { get; init; }

    /// <summary>True when the row is a role request rather than a
    /// sign-up.</summary>
    public bool IsRoleRequest => Kind == "RoleRequest";

    /// <summary>Human-readable kind badge.</summary>
    public string KindLabel => IsRoleRequest
        ? "Requests: " + RequestedRoleName
        : "New sign-up";

    /// <summary>Local-time submission date for the table cell. Em-dash
    /// when the timestamp is missing.</summary>
    public string RequestedAtDisplay => RequestedAt != DateTime.MinValue
        ? RequestedAt.ToLocalTime().ToString("dd MMM yyyy", CultureInfo.CurrentCulture)
        : "—";

    /// <summary>
    /// FirstInitial+LastInitial string for the avatar disc,
    /// matching the row treatment in
    /// <see cref="ManagedUserRowVm" />. Computed from
    /// <see cref="FullName"/> so the cell can bind inline without a
    /// converter.
    /// </summary>
    public string Initials
    {
        // Unlike the managed-user row, the initials are recomputed on every binding read rather
        // than cached.
        get
        {
            // Only the space character separates words, so a tab or other whitespace stays inside
            // a part.
            var parts = FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // "Ali Ben Omar" gives "AO", "ali" gives "A", and an empty or all-space name gives
            // "?". This matches the managed-user rows, so the same name shows the same avatar
            // label in both tables.
            return parts.Length switch
            {
                0 => "?",
                1 => parts[0][..1].ToUpperInvariant(),
                _ => $"{parts[0][..1]}{parts[^1][..1]}".ToUpperInvariant(),
            };
        }
    }
}
