/*
 * Whether the teaching groups list is narrowed to one class; "All" names no class.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

public partial class TeachingGroupsManagerViewModel
{
    public bool HasClassFilter => _selectedFilterClass?.ClassId is not null;
}
