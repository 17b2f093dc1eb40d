using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class InterestedPage : ContentPage
{
    private readonly InterestedViewModel _vm;

    public InterestedPage(InterestedViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, as BuyerAccountsPage does, so the list reloads each time the
        // page is shown (and the view model sends the user to sign-in when that is needed).
        if (_vm.AppearingCommand.CanExecute(null))
            _vm.AppearingCommand.Execute(null);
    }
}
