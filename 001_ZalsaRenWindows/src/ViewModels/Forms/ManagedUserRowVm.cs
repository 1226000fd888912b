/*
 * Wraps one enrolled user for display: the constructor copies a SchoolUserRowDto into read-only
 * properties and computes the avatar initials and accent brush once. Blocked, never-signed-in and
 * last-login text are derived from those copies. The creating code must fill IsSelf and
 * IsAwaitingRole through an object initializer, because the DTO does not supply them. Nothing
 * changes after construction, so no property raises change notifications.
 */
using System.Globalization;
using System.Windows.Media;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Windows.Infrastructure;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Row VM for <c>ManagedUsersView</c>. Display-only — actions go through
/// the parent VM.
/// </summary>
public sealed class ManagedUserRowVm : ViewModelBase
{
    /// <summary>
    /// The caller joins roleNames beforehand; this constructor stores the string unchanged.
    /// </summary>
    public ManagedUserRowVm(SchoolUserRowDto dto, string roleNames)
    {
        UserId = dto.UserId;
        UserSchoolId = dto.UserSchoolId;
        UserName = dto.UserName;
        FirstName = dto.FirstName;
        LastName = dto.LastName;
        Email = dto.Email;
        Telephone = dto.Telephone;
        FullName = dto.FullName;
        IsActive = dto.IsActive;
        MustChangePassword = dto.MustChangePassword;
        LastLoginAt = dto.LastLoginAt;
        CreatedAt = dto.CreatedAt;
        IsEmployee = dto.IsEmployee;
        RoleNames = roleNames;
        // The brush is resolved once here from UserId, so the row's colour stays fixed for the
        // life of the row.
        AccentBrush = AccentBrushPalette.Resolve(dto.UserId);

        // FirstInitial+LastInitial, with fallbacks for single-word
        // names or empty strings.
        var parts = dto.FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The split uses single spaces and drops empty entries, so padding and doubled spaces give
        // no blank parts. For example, "jane van smith" gives three parts, and the first and last
        // make "JS". "ada" gives "A", and a name of only spaces gives "?". Middle words are
        // ignored.
        Initials = parts.Length switch
        {
            0 => "?",
            1 => parts[0][..1].ToUpperInvariant(),
            _ => $"{parts[0][..1]}{parts[^1][..1]}".ToUpperInvariant(),
        };
    }

    public long UserId { get; }
    public long UserSchoolId { get; }
    public string UserName { get; }
    public string FirstName { get; }
    public string LastName { get; }
    public string? Email { get; }
    public string? Telephone { get; }
    public string FullName { get; }
    public bool IsActive { get; }
    public bool MustChangePassword { get; }
    /// <summary>
    /// A null value means never signed in, which drives both HasNeverSignedIn and the em-dash in
    /// LastLoginDisplay. ToLocalTime treats an Unspecified kind as UTC.
    /// </summary>
    public DateTime? LastLoginAt { get; }
    public DateTime? CreatedAt { get; }
    public bool IsEmployee { get; }

    /// <summary>Comma-joined role names. Pre-rendered to avoid doing the
    /// "X, Y" join on every binding refresh.</summary>
    public string RoleNames { get; }

    /// <summary>One- or two-letter avatar disc label (e.g. "JS").</summary>
    public string Initials { get; }

    /// <summary>Colour for the avatar. Resolved once at
    /// construction from the user id via <see cref="AccentBrushPalette"/>;
    /// reads inline so the avatar XAML doesn't need a converter.</summary>
    public Brush AccentBrush { get; }

    /// <summary>True when the user is not active.</summary>
    public bool IsBlocked => !IsActive;

    /// <summary>True when the user has never signed in.</summary>
    public bool HasNeverSignedIn => LastLoginAt is null;

    /// <summary>Last-login date for the table; em-dash when never.</summary>
    public string LastLoginDisplay =>
        LastLoginAt is { } dt ? dt.ToLocalTime().ToString("dd MMM yyyy", CultureInfo.CurrentCulture) : "—";

    /// <summary>True for the signed-in user's own row. Populated by the
    /// parent VM — the <see cref="SchoolUserRowDto"/> doesn't
    /// carry this flag.</summary>
    public bool IsSelf { get; init; }

    /// <summary>True when the row is an "AwaitingRole" placeholder
    /// (the user has no role at the school yet).</summary>
    public bool IsAwaitingRole { get; init; }
}
