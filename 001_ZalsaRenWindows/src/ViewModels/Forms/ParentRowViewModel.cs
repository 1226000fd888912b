/*
 * Builds an immutable display row for one parent or guardian from a StudentParentDto and ties it
 * to a remove command supplied by the caller. A missing email or telephone becomes an empty
 * string, so HasEmail and HasTelephone can drive whether those lines are shown.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Row in the right-hand "Parents and guardians list". Cheap to construct — does not
/// touch the DB — so the VM can rebuild the list as it changes.
/// </summary>
public sealed class ParentRowViewModel : ViewModelBase
{
    public ParentRowViewModel(StudentParentDto dto, ICommand removeCommand)
    {
        // Both arguments are required, and a null one throws before any property is set.
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(removeCommand);

        ParentId     = dto.ParentId;
        UserId       = dto.UserId;
        FullName     = dto.FullName;
        Initials     = dto.Initials;
        UserName     = dto.UserName;
        Email        = dto.Email     ?? string.Empty;
        Telephone    = dto.Telephone ?? string.Empty;
        IsApproved   = dto.IsApproved;
        ParentType   = dto.ParentType;
        // The colour is chosen from the user id, not the parent id.
        AccentBrush  = ZalsaRen.Windows.Infrastructure.AccentBrushPalette.Resolve(dto.UserId);
        RemoveCommand = removeCommand;
    }

    public long   ParentId   { get; }
    public long   UserId     { get; }
    public string FullName   { get; }
    public string Initials   { get; }
    public string UserName   { get; }
    public string Email      { get; }
    public string Telephone  { get; }
    public bool   IsApproved { get; }
    public string ParentType { get; }
    public System.Windows.Media.Brush AccentBrush { get; }

    public bool HasEmail     => !string.IsNullOrWhiteSpace(Email);
    public bool HasTelephone => !string.IsNullOrWhiteSpace(Telephone);

    public ICommand RemoveCommand { get; }
}
