/*
 * View for the other academic settings, which shows the given view model through its markup
 * bindings.
 */
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;
using ZalsaRen.Library.Models.Academics;
using System.Windows;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Academics;

public partial class AcademicsOtherPage : UserControl
{
	public AcademicsOtherPage(AcademicsOtherPageViewModel vm)
	{
		// Creates the controls declared in markup before the data context is set.
		InitializeComponent();
		DataContext = vm;
	}
}
