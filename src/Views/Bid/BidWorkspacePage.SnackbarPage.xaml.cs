/*
 * Hosts the bid workspace screen. The injected view model is the binding context, and the "id" and
 * "section" query values are forwarded to it. Loading starts once the page raises Loaded.
 */
using ProcurementMaui.Services;

namespace ProcurementMaui.Views.Bid
{
    [QueryProperty(nameof(OpportunityId), "id")]
    [QueryProperty(nameof(Section), "section")]
    public partial class BidWorkspacePage : ContentPage
    {
        public string OpportunityId
        {
            get => (BindingContext as BidWorkspaceViewModel)?.OpportunityId ?? string.Empty;
            set
            {
                // Blank ids are ignored. A valid id starts initialization with the section the
                // view model already holds, or "strategy" when it holds none.
                if (BindingContext is BidWorkspaceViewModel vm && !string.IsNullOrWhiteSpace(value))
                    vm.Initialize(value, Section);
            }
        }

        public string Section
        {
            get => (BindingContext as BidWorkspaceViewModel)?.RequestedSection ?? "strategy";
            set
            {
                if (BindingContext is BidWorkspaceViewModel vm && !string.IsNullOrWhiteSpace(value))
                    vm.RequestedSection = value;
            }
        }

        public string ItemLabel
        {
            get => (BindingContext as BidWorkspaceViewModel)?.ItemLabel ?? string.Empty;
            set
            {
                if (BindingContext is BidWorkspaceViewModel vm && !string.IsNullOrWhiteSpace(value))
                    vm.ItemLabel = value;
            }
        }

        public BidWorkspacePage(BidWorkspaceViewModel vm, ISnackbarService snackbarService)
        {
            InitializeComponent();

            snackbarService.SetContext("Bid Workspace");
            NavigationPage.SetHasNavigationBar(this, false);
            BindingContext = vm;
            // NavigatedToAsync runs on every Loaded event, after BindingContext has been set
            // above.
            Loaded += async (_, _) => await vm.NavigatedToAsync();
        }
    }
}
