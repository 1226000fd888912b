/*
 * Wraps one former pupil's record for a selectable list. The constructor copies the record's
 * fields and derives every display value once, and after that only IsSelected changes.
 */
using System.IO;
using System.Windows.Media;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// A pupil from a previous academic year, offered as a re-admission
/// candidate.
/// </summary>
public sealed class OldStudentRowViewModel : ViewModelBase
{
    /// <summary>
    /// The only mutable state; it raises change notification so a list can bind its tick box to it.
    /// </summary>
    private bool _isSelected;

    public OldStudentRowViewModel(OldStudentDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);

        StudentId = dto.StudentId;
        LastClassId = dto.LastClassId;
        StudentCode = dto.StudentCode;
        FullName = dto.FullName;
        Initials = dto.Initials;
        LastClassCode = dto.LastClassCode;
        LastClassName = dto.LastClassName;
        ImageUrl = dto.ImageUrl;
        // Keyed on the pupil id, so the same pupil gets the same colour on every load.
        AccentBrush = AccentBrushPalette.Resolve(dto.StudentId);
        // The photo path is built from the pupil code and checked for existence only here, so a
        // photo added or removed later is not reflected until the row is rebuilt.
        PhotoPath = StudentRowViewModel.ResolvePhotoPath(dto.StudentCode);
        HasPhoto = File.Exists(PhotoPath);
        // Formatted with one decimal in the current culture, so 14.27 shows as "14.3"; a missing
        // average shows a dash.
        AnnualAverageDisplay = dto.AnnualAverage.HasValue ? dto.AnnualAverage.Value.ToString("F1") : "—";
        CouncilDecisionDisplay = dto.ClassCouncilDecision ?? "Pending";
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public long StudentId { get; }
    public long LastClassId { get; }

    public string StudentCode { get; }
    public string FullName { get; }
    public string Initials { get; }
    public string LastClassCode { get; }
    public string LastClassName { get; }
    public string ImageUrl { get; }

    /// <summary>Deterministic per-pupil avatar ring colour.</summary>
    public Brush AccentBrush { get; }

    // ── Local photo ────────────────────────────────────────────────

    public string PhotoPath { get; }
    public bool HasPhoto { get; }

    // ── Performance ────────────────────────────────────────────────
    public string AnnualAverageDisplay { get; }

    /// <summary>
    /// The class-council decision, or "Pending" when none has been taken.
    /// </summary>
    public string CouncilDecisionDisplay { get; }
}
