/*
 * Lets the wizard window tick and count rows of any type through one IsSelected property.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// A selectable row in a class import wizard's grid (Map the class + Choose students) —
/// the window counts ticks and touches nothing else (3.6.3-A).
/// </summary>
public interface IWizardSelectableRow
{
    bool IsSelected { get; set; }
}
