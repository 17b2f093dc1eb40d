using CommunityToolkit.Mvvm.ComponentModel;

namespace ProcurementMaui.ViewModels;

/// One tab in the bid submission section nav, with a completion marker and a count badge.
public partial class BidSectionTab : ObservableObject
{
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isComplete;
    [ObservableProperty] private string _badge = "";

    public BidSectionTab(string key, string label, string glyph)
    {
        Key = key;
        Label = label;
        Glyph = glyph;
    }

    /// Stable key identifying the section.
    public string Key { get; }
    public string Label { get; }
    /// Emoji/symbol rendered beside the label.
    public string Glyph { get; }

    public bool HasBadge => !string.IsNullOrEmpty(Badge);

    /// <summary>
    /// Label "Items" with badge "3" gives "Items  3", with two spaces.
    /// </summary>
    public string ToolTip => HasBadge ? $"{Label}  {Badge}" : Label;

    /// <summary>
    /// HasBadge and ToolTip derive from Badge and never notify themselves, so bindings to them
    /// refresh only through this hook.
    /// </summary>
    partial void OnBadgeChanged(string value)
    {
        OnPropertyChanged(nameof(HasBadge));
        OnPropertyChanged(nameof(ToolTip));
    }
}
