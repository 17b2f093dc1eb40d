using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// The Selvizo tool window. The chat itself (Chat, ChatInput, ChatBusy, SendChatCommand) lives on
/// the bid it is attached to, so the thread stays with the bid when the window is re-pointed.
/// </summary>
public sealed partial class AssistantViewModel : ObservableObject
{
    private const string NoBidLabel = "Open a bid to ask Selvizo about the proposal.";

    [ObservableProperty] private BidWorkspaceViewModel? _bid;

    /// <summary>The service closes the window.</summary>
    public event Action? CloseRequested;

    /// <summary>Bid · section · open document, as the bid describes itself.</summary>
    public string ContextLabel => Bid?.AssistantContextLabel ?? NoBidLabel;

    /// <summary>Re-points the window; null (no bid on screen) keeps the window but empties it.</summary>
    public void Attach(BidWorkspaceViewModel? bid)
    {
        Bid = bid;
        OnPropertyChanged(nameof(ContextLabel));
    }

    partial void OnBidChanged(BidWorkspaceViewModel? oldValue, BidWorkspaceViewModel? newValue)
    {
        // Only the attached bid may move the label, so the old one is unhooked.
        if (oldValue is not null)
            oldValue.PropertyChanged -= OnBidPropertyChanged;
        if (newValue is not null)
            newValue.PropertyChanged += OnBidPropertyChanged;
    }

    private void OnBidPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(BidWorkspaceViewModel.AssistantContextLabel) or null)
            OnPropertyChanged(nameof(ContextLabel));
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();
}
