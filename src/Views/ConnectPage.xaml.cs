using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class ConnectPage : ContentPage
{
    private readonly ConnectViewModel _vm;

    public ConnectPage(ConnectViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// Each showing gives the view model its chance to connect with a kept sign-in; it tries only
    /// once per run.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.AppearingCommand.Execute(null);
    }
}
