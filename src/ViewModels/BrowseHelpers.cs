using System.Collections.ObjectModel;
using System.Globalization;
using ProcurementMaui.Models;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// Filter and sort choices shared by the list screens (New bids, Interested, All, Sources) and the
/// FilterBar control, so every screen sends the server the same ids.
/// </summary>
public static class BrowseHelpers
{
    /// <summary>
    /// The first option (Id "") means every region. The ids are what OpportunitiesAsync and
    /// FlaggedAsync send as region, and what a source's Region holds.
    /// </summary>
    public static IReadOnlyList<NamedOption> RegionOptions { get; } =
    [
        new("", "All regions"),
        new("ca", "Canada"),
        new("us", "United States"),
        new("uk", "United Kingdom"),
    ];

    /// <summary>
    /// Sort ids as the server takes them (sort_by) with the names the sort menus show, for
    /// FilterBar's pickers (a Picker's ItemsSource must be an IList, hence the read-only collections).
    /// </summary>
    public static ReadOnlyCollection<NamedOption> BrowseSortOptions { get; } = Array.AsReadOnly(new NamedOption[]
    {
        new("relevance_score", "Relevance"),
        new("closing_date", "Closing date"),
        new("published_date", "Published date"),
    });

    /// <summary>Sort directions as the server takes them (sort_dir), with their names.</summary>
    public static ReadOnlyCollection<NamedOption> DirOptions { get; } = Array.AsReadOnly(new NamedOption[]
    {
        new("desc", "Descending"),
        new("asc", "Ascending"),
    });

    // The bare ids of the two lists above; declared after them, since static initialisers run in order.
    public static IReadOnlyList<string> SortByOptions { get; } = BrowseSortOptions.Select(o => o.Id).ToArray();

    public static IReadOnlyList<string> SortDirOptions { get; } = DirOptions.Select(o => o.Id).ToArray();

    /// <summary>
    /// Fills a source picker with "All sources" followed by the sources by name. New bids passes
    /// only fetchable sources, because its Fetch new runs against the picked source; Interested and
    /// All list every source, since stored notices can come from any of them (mail alerts too).
    /// The list is left alone when nothing changed: clearing a bound picker's items clears its
    /// selection, which would write back "All sources" and drop the screen's filter on every load.
    /// </summary>
    public static void FillSourcePicker(ObservableCollection<SourcePickerItem> target, IEnumerable<SourceInfoDto>? sources, bool fetchableOnly = true)
    {
        var wanted = new List<SourcePickerItem> { new("", "All sources") };
        wanted.AddRange((sources ?? [])
            .Where(s => !string.IsNullOrWhiteSpace(s.Id) && (!fetchableOnly || s.CanFetch))
            .Select(s => new SourcePickerItem(s.Id, string.IsNullOrWhiteSpace(s.Name) ? s.Id : s.Name))
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase));
        if (target.SequenceEqual(wanted))
            return;
        target.Clear();
        foreach (var item in wanted)
            target.Add(item);
    }

    /// <summary>
    /// A published date is in the past by definition. A date-only value or a clock ahead of ours can
    /// put it a few hours in the future, which would read "in 3h"; such a value is clamped to now.
    /// Blank input gives null; text that is not a date is passed through unchanged.
    /// </summary>
    public static string? ToPastTimestamp(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        if (!DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var at))
            return raw;
        var now = DateTimeOffset.Now;
        return (at > now ? now : at).ToString("o", CultureInfo.InvariantCulture);
    }
}
