/*
 * Mark-entry view that builds its markup, then binds it to the supplied view model.
 */
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;
using ZalsaRen.Library.Models.Academics;
using System.Windows;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Academics;

public partial class AcademicsMarkEntryPage : UserControl
{
	public AcademicsMarkEntryPage(AcademicsMarkEntryPageViewModel vm)
	{
		InitializeComponent();
		// Every binding in the page's markup reads from this object.
		DataContext = vm;
	}
}
