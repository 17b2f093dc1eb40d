/*
 * Drives the Library page's view state: which of the blank start card, the files pane, the search
 * card and the floating buttons are visible, on top of a view model that loads and holds the
 * proposal list. On each appearance the page consumes a one-shot search flag and applies any
 * pending draft and query. It then either opens search or resets to the blank card. The Exhibits
 * button loads an "exhibits" list through the view model's preview command, or just reshows the
 * pane when that list is already loaded. A code-built layout binds search, results, and a selected
 * proposal's editor and note timeline to the view model by property name.
 */
using CommunityToolkit.Maui.Storage;
using ProcurementMaui.Models;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class LibraryPage : ContentPage
{
    public LibraryPage()
    {
        InitializeComponent();
        // The lambdas read ViewModel when the menu helper invokes them, not at construction, so
        // they see whatever view model is current at that time.
        NavigationPageHelper.SetupHamburgerMenu(Shell.Current, this,
            () => (ViewModel?.ShowPageMenuCommand, true),
            () => ViewModel);
        // With a null ViewModel the page has no binding context, and OnAppearing and
        // OnExhibitsClicked both return early.
        BindingContext = ViewModel;
    }

    private async void OnPageMenuClicked(object? sender, EventArgs e)
    {
        // CanExecute is checked first so a disabled command is never started.
        if (ViewModel != null && ViewModel.ShowPageMenuCommand.CanExecute(null))
            await ViewModel.ShowPageMenuCommand.ExecuteAsync(null);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (ViewModel == null) return;
        // Clear a one-shot SearchOnly flag left over from a prior visit so this
        // Library visit doesn't open in the search card.
        var searchOnly = ViewModel.SearchOnly;
        // Cleared before the awaits below; the local copy decides the branch, so the flag affects
        // only this one appearance.
        ViewModel.SearchOnly = false;
        // Both pending items are applied before the branch, so they take effect whether the page
        // opens in search or in the blank card.
        await ApplyPendingDraftAsync();
        await ApplyPendingQueryAsync();
        if (searchOnly)
        {
            OpenSearch();
            return;
        }
        // Open blank — user fills in what they need rather than wading through
        // a full proposal list. Switch pivots or land from a source page to load.
        BlankState.IsVisible = true;
        FilesPane.IsVisible = false;
        SearchHero.IsVisible = false;
        AddNoteButton.IsVisible = false;
        FabFiles.IsVisible = true;
        FabAdd.IsVisible = true;
        FabSearch.IsVisible = true;
        MyFilesButton.IsVisible = false;
        SearchButton.IsVisible = true;
        NewProposalButton.IsVisible = false;
    }

    private void OnExhibitsClicked(object? sender, EventArgs e)
    {
        if (ViewModel == null) return;
        // Reuses the loaded list only when it is already the exhibits list and is not empty; an
        // empty exhibits list or any other mode triggers a fresh load.
        if (ViewModel.Mode == "exhibits" && ViewModel.Items.Count > 0)
        {
            BlankState.IsVisible = false;
            FilesPane.IsVisible = true;
            MyFilesButton.IsVisible = true;
            SearchButton.IsVisible = false;
            NewProposalButton.IsVisible = false;
            FabFiles.IsVisible = false;
            FabAdd.IsVisible = true;
            FabSearch.IsVisible = true;
            return;
        }
        // The task is discarded, so exceptions from the load are not observed here.
        _ = LoadExhibitsAsync();
    }

    private async Task LoadExhibitsAsync()
    {
        // Exhibits is a doc-type filter on the same list.
        BlankState.IsVisible = false;
        // The blank card is hidden before the await and the pane is shown only after it, so
        // neither is visible during the load. ViewModel is non-null here because the only caller
        // checks it first.
        await ViewModel!.LoadPreviewCommand.ExecuteAsync("exhibits");
        FilesPane.IsVisible = true;
        MyFilesButton.IsVisible = true;
        SearchButton.IsVisible = false;
        NewProposalButton.IsVisible = false;
        FabFiles.IsVisible = false;
        FabAdd.IsVisible = true;
        FabSearch.IsVisible = true;
    }

    // Bound layout: search, results, the selected proposal's editor and its note timeline.
    private View BuildBoundSections()
    {
        // Each call adds another toolbar item to the page; its command binds to the menu command
        // on the binding context.
        var menuItem = new ToolbarItem();
        menuItem.SetBinding(MenuItem.CommandProperty, nameof(LibraryViewModel.ShowPageMenuCommand));
        ToolbarItems.Add(menuItem);

        var statusLabel = new Label();
        statusLabel.SetBinding(Label.TextProperty, nameof(LibraryViewModel.StatusMessage));

        var queryEntry = new Entry();
        queryEntry.SetBinding(Entry.TextProperty, nameof(LibraryViewModel.Query));
        queryEntry.SetBinding(Entry.ReturnCommandProperty, nameof(LibraryViewModel.SearchCommand));

        var hitsList = new CollectionView();
        hitsList.SetBinding(ItemsView.ItemsSourceProperty, nameof(LibraryViewModel.Hits));
        hitsList.SetBinding(VisualElement.IsVisibleProperty, nameof(LibraryViewModel.HasHits));

        var itemsList = new CollectionView();
        itemsList.SetBinding(ItemsView.ItemsSourceProperty, nameof(LibraryViewModel.Items));

        var titleEntry = new Entry();
        // A dotted path: the entry follows the Title of Selected and shows nothing while Selected
        // is null.
        titleEntry.SetBinding(Entry.TextProperty, $"{nameof(LibraryViewModel.Selected)}.{nameof(PastProposalDto.Title)}");

        var outcomeEntry = new Entry();
        outcomeEntry.SetBinding(Entry.TextProperty, nameof(LibraryViewModel.Outcome));

        var outcomeNotesEditor = new Editor();
        outcomeNotesEditor.SetBinding(Editor.TextProperty, nameof(LibraryViewModel.OutcomeNotes));

        var notesEditor = new Editor();
        notesEditor.SetBinding(Editor.TextProperty, nameof(LibraryViewModel.Notes));

        var saveButton = new Button { Text = "Save" };
        saveButton.SetBinding(Button.CommandProperty, nameof(LibraryViewModel.SaveCommand));

        var newNoteEntry = new Entry();
        newNoteEntry.SetBinding(Entry.TextProperty, nameof(LibraryViewModel.NewNote));

        var addNoteButton = new Button { Text = "Add note" };
        addNoteButton.SetBinding(Button.CommandProperty, nameof(LibraryViewModel.AddNoteCommand));

        var timelineList = new CollectionView();
        timelineList.SetBinding(ItemsView.ItemsSourceProperty, nameof(LibraryViewModel.Timeline));

        var detailPanel = new VerticalStackLayout
        {
            titleEntry,
            outcomeEntry,
            outcomeNotesEditor,
            notesEditor,
            saveButton,
            newNoteEntry,
            addNoteButton,
            timelineList
        };
        // The whole editor block, including the save and note controls, is visible only while
        // HasSelection is true.
        detailPanel.SetBinding(VisualElement.IsVisibleProperty, nameof(LibraryViewModel.HasSelection));

        var busyIndicator = new ActivityIndicator();
        // IsBusy drives both running and visibility, so the spinner takes no space when idle.
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(LibraryViewModel.IsBusy));
        busyIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(LibraryViewModel.IsBusy));

        return new VerticalStackLayout
        {
            statusLabel,
            queryEntry,
            hitsList,
            itemsList,
            detailPanel,
            busyIndicator
        };
    }
}
