/*
 * Carries the identifier of a saved class and a flag telling whether the save updated an existing
 * class, as the payload of a save event.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>Args for a save event.</summary>
public sealed class ClassSavedEventArgs : EventArgs
{
    public ClassSavedEventArgs(long classId, bool isUpdate)
    {
        ClassId = classId;
        IsUpdate = isUpdate;
    }

    public long ClassId { get; }
    public bool IsUpdate { get; }
}
