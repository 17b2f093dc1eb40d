using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ProcurementMaui.ViewModels;

// Row models the bid workspace fills and its page templates bind.

/// <summary>
/// One line of the Fit snapshot. A record, because the dedup pass trims long text with
/// <c>row with { Text = … }</c>. Kind is "meet" or "gap"; Explanation is what the AI said about
/// the line, when it said anything.
/// </summary>
public sealed record FitSnapshotRow(string Source, string Text, string? Explanation, string Kind);

/// <summary>
/// One dimension of the scorecard. Value is the picked label ("4 — good"), so it notifies: the
/// picker writes it and Save scorecard reads it back.
/// </summary>
public sealed partial class FitScoreRow : ObservableObject
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    [ObservableProperty] private string _value = "—";
    public ObservableCollection<string> Choices { get; init; } = new();
}

/// <summary>A label/value line of the overview card (dates, references, contact).</summary>
public sealed class OverviewFact
{
    public string Label { get; init; } = "";
    public string Value { get; init; } = "";
}

/// <summary>
/// One step of the bid process strip. Section is the tab that hosts the step; IsActive and
/// IsComplete change as the user moves and as the judgment checklist ticks steps off.
/// </summary>
public sealed partial class BidProcessStep : ObservableObject
{
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isComplete;

    public BidProcessStep(string key, string number, string caption, string section)
    {
        Key = key;
        Number = number;
        Caption = caption;
        Section = section;
    }

    public string Key { get; }
    public string Number { get; }
    public string Caption { get; }
    public string Section { get; }
}

/// <summary>
/// Where the bid stands, read from its stage. Preparing covers every stage before submission;
/// the menu refuses to write packs once a bid is submitted, won or lost.
/// </summary>
public enum BidPhase
{
    Preparing,
    Submitted,
    Won,
    Lost,
    NoBid
}
