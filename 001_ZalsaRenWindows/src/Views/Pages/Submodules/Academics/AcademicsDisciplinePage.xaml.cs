/*
 * Discipline-records view that builds its markup and takes the given view model as its data
 * context.
 */
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;
using System.Windows;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Academics;

public partial class AcademicsDisciplinePage : UserControl
{
	public AcademicsDisciplinePage(AcademicsDisciplinePageViewModel vm)
	{
		InitializeComponent();
		DataContext = vm;
	}
}
