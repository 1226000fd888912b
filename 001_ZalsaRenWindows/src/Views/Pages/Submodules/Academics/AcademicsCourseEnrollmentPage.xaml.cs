/*
 * Course-enrollment view that loads its markup and binds it to the view model it receives.
 */
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;
using ZalsaRen.Library.Models.Academics;
using System.Windows;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Academics;

public partial class AcademicsCourseEnrollmentPage : UserControl
{
	public AcademicsCourseEnrollmentPage(AcademicsCourseEnrollmentPageViewModel vm)
	{
		InitializeComponent();
		// Child elements inherit this data context, so the markup's bindings resolve against vm.
		DataContext = vm;
	}
}
