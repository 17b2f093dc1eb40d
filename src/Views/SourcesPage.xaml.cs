namespace ProcurementMaui.Views;

using ProcurementMaui.ViewModels;

public partial class SourcesPage
{
    /// <summary>
    /// The page gets its view model from its constructor and keeps none of its own.
    /// </summary>
    public SourcesPage(SourcesViewModel viewModel)
    {
        this.InitializeComponent();
        // Set after InitializeComponent, so the compiled x:DataType bindings resolve against this
        // instance.
        this.BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Each visit reloads coverage and the mail line (or goes to Connect when signed out).
        if (BindingContext is SourcesViewModel vm) vm.AppearingCommand.Execute(null);
    }
}
