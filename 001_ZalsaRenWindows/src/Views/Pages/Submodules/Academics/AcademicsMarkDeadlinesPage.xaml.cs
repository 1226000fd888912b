/*
 * Mark-deadlines view that pairs its markup with the view model passed in when the page is
 * created.
 */
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;
using ZalsaRen.Library.Models.Academics;
using System.Windows;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Academics;

public partial class AcademicsMarkDeadlinesPage : UserControl
{
	public AcademicsMarkDeadlinesPage(AcademicsMarkDeadlinesPageViewModel vm)
	{
		// Builds the element tree declared in the page's markup.
		InitializeComponent();
		DataContext = vm;
	}
}
