/*
 * Provides a reusable filter bar whose Show flags choose which inputs a host displays, with filter
 * values exposed as bindable properties and search and clear actions supplied as commands. The
 * constructor fills the two sort pickers from shared option lists. Selection then stays in step
 * with SortBy and SortDir in both directions, and a flag mutes the picker handlers while code sets
 * the selection. The minimum score is edited as text and committed on Enter or focus loss: it is
 * parsed, clamped to 0–100 and written back as formatted text. Completing the query entry runs
 * SearchCommand if it can execute.
 */
namespace ProcurementMaui.Views.Controls;

public partial class FilterBar : ContentView
{
    /// <summary>
    /// True only while SyncSortPickers assigns SelectedItem, so the picker change handlers return
    /// early instead of writing SortBy or SortDir back in the middle of a sync.
    /// </summary>
    bool _suppressSortSync;

    #region Feature flags (blocks may show only what they need)

    /// <summary>
    /// Every Show flag defaults to false except ShowSort, so a host opts in to each input it needs.
    /// </summary>
    public static readonly BindableProperty ShowQueryProperty =
        BindableProperty.Create(nameof(ShowQuery), typeof(bool), typeof(FilterBar), false);

    public static readonly BindableProperty ShowSourceProperty =
        BindableProperty.Create(nameof(ShowSource), typeof(bool), typeof(FilterBar), false);

    public static readonly BindableProperty ShowRegionProperty =
        BindableProperty.Create(nameof(ShowRegion), typeof(bool), typeof(FilterBar), false);

    public static readonly BindableProperty ShowMinScoreProperty =
        BindableProperty.Create(nameof(ShowMinScore), typeof(bool), typeof(FilterBar), false);

    /// <summary>
    /// The one flag that defaults to true, so the sort pickers appear unless a host turns them off.
    /// </summary>
    public static readonly BindableProperty ShowSortProperty =
        BindableProperty.Create(nameof(ShowSort), typeof(bool), typeof(FilterBar), true);

    public static readonly BindableProperty ShowHideReviewedProperty =
        BindableProperty.Create(nameof(ShowHideReviewed), typeof(bool), typeof(FilterBar), false);

    public static readonly BindableProperty ShowClearProperty =
        BindableProperty.Create(nameof(ShowClear), typeof(bool), typeof(FilterBar), false);

    #endregion

    #region Values

    /// <summary>
    /// Value properties bind two-way by default, so edits in the bar flow back to the host's view
    /// model; Sources, Regions and the commands keep the default binding mode.
    /// </summary>
    public static readonly BindableProperty QueryProperty =
        BindableProperty.Create(nameof(Query), typeof(string), typeof(FilterBar), "", BindingMode.TwoWay);

    public static readonly BindableProperty SourcesProperty =
        BindableProperty.Create(nameof(Sources), typeof(System.Collections.IEnumerable), typeof(FilterBar));

    public static readonly BindableProperty SelectedSourceProperty =
        BindableProperty.Create(nameof(SelectedSource), typeof(object), typeof(FilterBar), null, BindingMode.TwoWay);

    public static readonly BindableProperty RegionsProperty =
        BindableProperty.Create(nameof(Regions), typeof(System.Collections.IEnumerable), typeof(FilterBar));

    public static readonly BindableProperty SelectedRegionProperty =
        BindableProperty.Create(nameof(SelectedRegion), typeof(object), typeof(FilterBar), null, BindingMode.TwoWay);

    /// <summary>
    /// Any change to MinScore, including one from the host, reformats MinScoreText so the text box
    /// shows the committed number.
    /// </summary>
    public static readonly BindableProperty MinScoreProperty =
        BindableProperty.Create(nameof(MinScore), typeof(double), typeof(FilterBar), 0.0, BindingMode.TwoWay,
            propertyChanged: (b, _, _) => ((FilterBar)b).SyncMinScoreText());

    /// <summary>
    /// Holds the raw user input between commits; it is not parsed until CommitMinScore runs.
    /// </summary>
    public static readonly BindableProperty MinScoreTextProperty =
        BindableProperty.Create(nameof(MinScoreText), typeof(string), typeof(FilterBar), "0", BindingMode.TwoWay);

    /// <summary>
    /// A change from either side re-selects the matching picker items; a value matching no option
    /// Id shows the first option instead.
    /// </summary>
    public static readonly BindableProperty SortByProperty =
        BindableProperty.Create(nameof(SortBy), typeof(string), typeof(FilterBar), "", BindingMode.TwoWay,
            propertyChanged: (b, _, _) => ((FilterBar)b).SyncSortPickers());

    public static readonly BindableProperty SortDirProperty =
        BindableProperty.Create(nameof(SortDir), typeof(string), typeof(FilterBar), "desc", BindingMode.TwoWay,
            propertyChanged: (b, _, _) => ((FilterBar)b).SyncSortPickers());

    public static readonly BindableProperty HideReviewedProperty =
        BindableProperty.Create(nameof(HideReviewed), typeof(bool), typeof(FilterBar), false, BindingMode.TwoWay);

    #region Commands

    public static readonly BindableProperty SearchCommandProperty =
        BindableProperty.Create(nameof(SearchCommand), typeof(System.Windows.Input.ICommand), typeof(FilterBar));

    public static readonly BindableProperty ClearCommandProperty =
        BindableProperty.Create(nameof(ClearCommand), typeof(System.Windows.Input.ICommand), typeof(FilterBar));

    #endregion

    #endregion

    public bool ShowQuery        { get => (bool)GetValue(ShowQueryProperty);        set => SetValue(ShowQueryProperty, value); }
    public bool ShowSource       { get => (bool)GetValue(ShowSourceProperty);       set => SetValue(ShowSourceProperty, value); }
    public bool ShowRegion       { get => (bool)GetValue(ShowRegionProperty);       set => SetValue(ShowRegionProperty, value); }
    public bool ShowMinScore     { get => (bool)GetValue(ShowMinScoreProperty);     set => SetValue(ShowMinScoreProperty, value); }
    public bool ShowSort         { get => (bool)GetValue(ShowSortProperty);         set => SetValue(ShowSortProperty, value); }
    public bool ShowHideReviewed { get => (bool)GetValue(ShowHideReviewedProperty); set => SetValue(ShowHideReviewedProperty, value); }
    public bool ShowClear        { get => (bool)GetValue(ShowClearProperty);        set => SetValue(ShowClearProperty, value); }

    public string Query              { get => (string)GetValue(QueryProperty);              set => SetValue(QueryProperty, value); }
    public System.Collections.IEnumerable? Sources   { get => (System.Collections.IEnumerable?)GetValue(SourcesProperty);   set => SetValue(SourcesProperty, value); }
    public object? SelectedSource    { get => GetValue(SelectedSourceProperty);             set => SetValue(SelectedSourceProperty, value); }
    public System.Collections.IEnumerable? Regions   { get => (System.Collections.IEnumerable?)GetValue(RegionsProperty);   set => SetValue(RegionsProperty, value); }
    public object? SelectedRegion    { get => GetValue(SelectedRegionProperty);             set => SetValue(SelectedRegionProperty, value); }
    public double  MinScore          { get => (double)GetValue(MinScoreProperty);           set => SetValue(MinScoreProperty, value); }
    public string  MinScoreText      { get => (string)GetValue(MinScoreTextProperty);       set => SetValue(MinScoreTextProperty, value); }
    public string  SortBy            { get => (string)GetValue(SortByProperty);             set => SetValue(SortByProperty, value); }
    public string  SortDir           { get => (string)GetValue(SortDirProperty);            set => SetValue(SortDirProperty, value); }
    public bool    HideReviewed      { get => (bool)GetValue(HideReviewedProperty);         set => SetValue(HideReviewedProperty, value); }

    public System.Windows.Input.ICommand? SearchCommand { get => (System.Windows.Input.ICommand?)GetValue(SearchCommandProperty); set => SetValue(SearchCommandProperty, value); }
    public System.Windows.Input.ICommand? ClearCommand  { get => (System.Windows.Input.ICommand?)GetValue(ClearCommandProperty);  set => SetValue(ClearCommandProperty, value); }

    public FilterBar()
    {
        // Must run first, since it creates SortByPicker and SortDirPicker, which the next lines
        // and every sync use.
        InitializeComponent();

        SortByPicker.ItemsSource = ProcurementMaui.ViewModels.BrowseHelpers.BrowseSortOptions;
        SortDirPicker.ItemsSource = ProcurementMaui.ViewModels.BrowseHelpers.DirOptions;
        // Property-changed callbacks fire only on change, so this initial call selects items for
        // the starting values, such as the default "desc" direction.
        SyncSortPickers();
    }

    void SyncSortPickers()
    {
        // A callback can arrive when either list is unset; the selection is then left untouched.
        if (SortByPicker.ItemsSource is null || SortDirPicker.ItemsSource is null)
            return;

        _suppressSortSync = true;
        try
        {
            // Ids are compared with ordinal string equality; a SortBy of "price" with no such Id
            // selects the first option, and an empty list selects null.
            if (SortByPicker.ItemsSource is System.Collections.Generic.IEnumerable<ProcurementMaui.ViewModels.NamedOption> options)
                SortByPicker.SelectedItem = options.FirstOrDefault(o => o.Id == SortBy)
                    ?? options.FirstOrDefault();

            if (SortDirPicker.ItemsSource is System.Collections.Generic.IEnumerable<ProcurementMaui.ViewModels.NamedOption> dirs)
                SortDirPicker.SelectedItem = dirs.FirstOrDefault(o => o.Id == SortDir)
                    ?? dirs.FirstOrDefault();
        }
        finally
        {
            // Cleared in finally so that an exception while selecting cannot leave the handlers
            // muted for good.
            _suppressSortSync = false;
        }
    }

    void SyncMinScoreText()
    {
        // Whole numbers drop the decimals and fractions keep up to two places in the current
        // culture, so 40.0 gives "40" and 42.567 gives "42.57".
        var t = MinScore % 1 == 0 ? ((int)MinScore).ToString() : MinScore.ToString("0.##");
        // Writing only on a difference avoids a redundant change notice on the two-way bound text.
        if (!string.Equals(MinScoreText, t, StringComparison.Ordinal))
            MinScoreText = t;
    }

    /// <summary>
    /// Acts only on user changes and only when the Id differs; setting SortBy then triggers
    /// SyncSortPickers, which re-selects the same item while muted, so the two cannot loop.
    /// </summary>
    void OnSortByPickerChanged(object? _, EventArgs __)
    {
        if (_suppressSortSync)
            return;
        if (SortByPicker.SelectedItem is ProcurementMaui.ViewModels.NamedOption o && SortBy != o.Id)
            SortBy = o.Id;
    }

    /// <summary>
    /// Mirrors the sort-field handler for the direction: user picks update SortDir only when the Id
    /// differs.
    /// </summary>
    void OnSortDirPickerChanged(object? _, EventArgs __)
    {
        if (_suppressSortSync)
            return;
        if (SortDirPicker.SelectedItem is ProcurementMaui.ViewModels.NamedOption o && SortDir != o.Id)
            SortDir = o.Id;
    }

    /// <summary>
    /// Enter in the query box runs SearchCommand with a null parameter; a missing command or a
    /// false CanExecute does nothing.
    /// </summary>
    void OnQueryCompleted(object? _, EventArgs __)
    {
        if (SearchCommand?.CanExecute(null) == true)
            SearchCommand.Execute(null);
    }

    /// <summary>
    /// Committing on both Enter and focus loss applies a typed score even when the user just moves
    /// to another control.
    /// </summary>
    void OnMinScoreCompleted(object? _, EventArgs __) => CommitMinScore();
    void OnMinScoreUnfocused(object? _, FocusEventArgs __) => CommitMinScore();

    private void CommitMinScore()
    {
        // Invalid text restores the last committed value. Valid values are clamped to 0–100, so
        // "150" commits 100 and "-5" commits 0. The text is synced either way: a clamped value
        // equal to the current score raises no change.
        if (double.TryParse(MinScoreText?.Trim(), out var v))
            MinScore = Math.Clamp(v, 0, 100);
        // Null text makes TryParse fail as well, so it is replaced by the formatted current score;
        // parsing uses the current culture, like the formatting.
        SyncMinScoreText();
    }
}
