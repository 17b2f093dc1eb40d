/*
 * Creates the page's XAML controls, then binds them to the supplied view model.
 */
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class SourcesPage : ContentPage
{
    public SourcesPage(SourcesPageModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
