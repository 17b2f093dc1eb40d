using ProcurementMaui.Helpers;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

/// <summary>
/// Code-behind only wires help navigation; the XAML declares x:DataType="vm:DashboardViewModel"
/// for compiled bindings, and the DI constructor (DashboardPage.Constructor.xaml.cs) sets that view model
/// as the BindingContext.
/// </summary>
public partial class DashboardPage : ContentPage
{
    /// <summary>
    /// async void is required by the Clicked event signature. Help opens the "dashboard" topic the
    /// same way the Help menu does: AppHelp picks the topic from this page's view model.
    /// </summary>
    private async void OnHelpClicked(object sender, EventArgs e)
    {
        await AppHelp.ShowContextAsync();
    }
}
