/*
 * Passes the "id" and optional "section" navigation query values to the injected view model and
 * reloads it each time the page appears.
 */
using ProcurementMaui.ViewModels.Bid;

namespace ProcurementMaui.Views.Bid;

/// <summary>
/// "工作区" — one opportunity, the editable compliance matrix.
/// </summary>
[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section),       "section")]
public partial class BidWorkspacePage : ContentPage
{
    public string? OpportunityId { get; set; }
    public string? Section       { get; set; }

    /// <summary>
    /// Resolved once; if the setter isn't found this is null and the constructor leaves
    /// BindingContext unset.
    /// </summary>
    private static readonly System.Reflection.MethodInfo? s_bcSet =
        typeof(BindableObject).GetProperty("BindingContext")?.GetSetMethod(true);

    public BidWorkspacePage(WorkspaceViewModel vm)
    {
        InitializeComponent();
        s_bcSet?.Invoke(this, [vm]);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is WorkspaceViewModel vm && !string.IsNullOrEmpty(OpportunityId))
        {
            // A non-numeric id keeps the previous OpportunityId, yet LoadAsync still runs.
            if (int.TryParse(OpportunityId, out var id)) vm.OpportunityId = id;
            if (!string.IsNullOrEmpty(Section)) vm.Section = Section!;
            await vm.LoadAsync();
        }
    }
}
