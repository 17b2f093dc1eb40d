/*
 * Builds the sources page and binds its XAML to the supplied view model.
 */
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class SourcesPage : ContentPage
{
	public SourcesPage(SourcesViewModel viewModel)
	{
		InitializeComponent();
		// Bindings declared in the XAML resolve against this view model.
		BindingContext = viewModel;
	}
}
