/*
 * Code-behind for a page that lists buyer accounts. The constructor binds the injected view model
 * and installs the row template, and appearing runs its load command. Each row-button handler
 * finds the tapped row from the sender's binding context and passes it to the matching async view
 * model command.
 */
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class BuyerAccountsPage : ContentPage
{
    private readonly BuyerAccountsViewModel _vm;

    public BuyerAccountsPage(BuyerAccountsViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
        // AccountsList exists only after InitializeComponent has loaded the XAML, so the template
        // must be set after that call.
        AccountsList.ItemTemplate = CreateAccountRowTemplate();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so the data reloads each time the page is shown.
        // A page made without its view model (the parameterless constructor) has nothing to load.
        if (_vm?.AppearingCommand.CanExecute(null) == true)
            _vm.AppearingCommand.Execute(null);
    }

    private void OnCreateAccount(object sender, EventArgs e) => Run(sender, row => _vm.OpenSignupCommand.ExecuteAsync(row));
    private void OnOpenLogin(object sender, EventArgs e) => Run(sender, row => _vm.OpenLoginCommand.ExecuteAsync(row));
    private void OnOpenBuyer(object sender, EventArgs e) => Run(sender, row => _vm.OpenBuyerCommand.ExecuteAsync(row));
    private void OnSave(object sender, EventArgs e) => Run(sender, row => _vm.SaveCommand.ExecuteAsync(row));
    private void OnClearPassword(object sender, EventArgs e) => Run(sender, row => _vm.ClearPasswordCommand.ExecuteAsync(row));

    private static void Run(object? sender, Func<BuyerAccountRow, Task> action)
    {
        // Senders that are not visual elements bound to a BuyerAccountRow are ignored, and no
        // command runs for them.
        if (sender is not VisualElement { BindingContext: BuyerAccountRow row }) return;
        // The task is not awaited, so the event handler returns before the command finishes.
        _ = action(row);
    }
}
