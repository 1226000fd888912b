/*
 * Holds one user for display: name, login, email and picture with change notices, the roles held,
 * initials for an avatar chip, and a chip colour keyed on the id. The role collection is
 * registered with WPF collection synchronization under a private lock, so a background thread may
 * fill it while views read it. Writers must hold RolesLock, and bound views take the same lock
 * when they read.
 */
using System.Collections.ObjectModel;
using System.Windows.Data;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.ViewModels;

namespace ZalsaRen.Windows.Models.Dtos;

/// <summary>
/// View model for a user, with change notification and a role collection
/// that may be written from another thread.
/// </summary>
public class UserDto : ViewModelBase
{
    private string _fullName = string.Empty;
    private string _userName = string.Empty;
    private string? _email;
    private string? _imageUrl;

    // The roles may be written on one thread and drawn on another.
    private readonly object _rolesLock = new();

    public UserDto()
    {
        Roles = new ObservableCollection<RoleDto>();
        // Registered in the constructor, before any view can bind, so WPF uses the lock from its
        // very first read of the collection.
        BindingOperations.EnableCollectionSynchronization(Roles, _rolesLock);
    }

    public long Id { get; set; }

    public string FullName
    {
        get => _fullName;
        set => SetField(ref _fullName, value);
    }

    public string UserName
    {
        get => _userName;
        set => SetField(ref _userName, value);
    }

    public string? Email
    {
        get => _email;
        set => SetField(ref _email, value);
    }

    public string? ImageUrl
    {
        get => _imageUrl;
        set => SetField(ref _imageUrl, value);
    }

    public ObservableCollection<RoleDto> Roles { get; }

    /// <summary>
    /// The lock every write to Roles must take.
    /// </summary>
    public object RolesLock => _rolesLock;

    public string Initials
    {
        get
        {
            // Null, empty and all-space names all give "?", which also keeps the indexing below
            // from meeting an empty array.
            if (string.IsNullOrWhiteSpace(FullName))
            {
                return "?";
            }

            // Example: "ada  lovelace king" splits into three parts, with the double space
            // dropped, and gives "AL", while "ada" alone gives "A".
            var parts = FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                return $"{parts[0][0]}{parts[1][0]}".ToUpper();
            }

            // A single word yields its first letter only.
            return parts[0][..1].ToUpper();
        }
    }

    /// <summary>
    /// The stable chip colour for this user, resolved through the same
    /// <see cref="AccentBrushPalette"/> the role chips use, but keyed on the
    /// user's id, so one person's initials chip carries the same colour
    /// anywhere.
    /// </summary>
    public System.Windows.Media.Brush AccentBrush => AccentBrushPalette.Resolve(Id);
}
