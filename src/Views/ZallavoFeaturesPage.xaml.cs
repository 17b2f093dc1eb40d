using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class ZallavoFeaturesPage : ContentPage
{
    public ZallavoFeaturesPage(ZallavoFeaturesViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Each visit reloads catalog, facts and the questionnaire (or goes to Connect when signed out).
        if (BindingContext is ZallavoFeaturesViewModel vm) vm.AppearingCommand.Execute(null);
    }
}
