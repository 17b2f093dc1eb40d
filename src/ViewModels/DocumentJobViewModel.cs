using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// The document-download monitor: the notices of the inbox document pipeline with their status,
/// the links of the selected one, and a log of what changed. The window service calls
/// <see cref="Start"/> when it opens the window and <see cref="Stop"/> when it goes.
/// </summary>
public sealed partial class DocumentJobViewModel : BaseViewModel
{
    /// <summary>How often the open monitor asks the server again.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private readonly ApiClient _api;
    private CancellationTokenSource? _poll;
    private string _lastMessage = "";

    // A partial property (not a field) so the page's typed bindings can see it.
    [ObservableProperty] public partial DocumentJobItemRow? SelectedItem { get; set; }
    [ObservableProperty] private string _summary = "";

    public DocumentJobViewModel(ApiClient api)
    {
        _api = api;
        Title = "Document downloads";
        OpenLinkCommand = new AsyncRelayCommand<string?>(OpenLinkAsync);
    }

    public ObservableCollection<DocumentJobItemRow> ActiveItems { get; } = new();

    /// <summary>The service closes the window.</summary>
    public event Action? CloseRequested;

    /// <summary>Loads now and keeps refreshing until <see cref="Stop"/>.</summary>
    public void Start()
    {
        Stop();
        var cts = new CancellationTokenSource();
        _poll = cts;
        _ = PollAsync(cts.Token);
    }

    public void Stop()
    {
        _poll?.Cancel();
        _poll = null;
    }

    private async Task PollAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await LoadAsync();
                await Task.Delay(PollInterval, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped: the window closed.
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            var result = await _api.InboxDocPipelineItemsAsync();
            var seen = new HashSet<string>();
            foreach (var dto in result.Items)
            {
                seen.Add(dto.OpportunityId);
                var row = ActiveItems.FirstOrDefault(r => r.OpportunityId == dto.OpportunityId);
                if (row is null)
                {
                    ActiveItems.Add(new DocumentJobItemRow(dto));
                    continue;
                }

                var before = row.Status;
                row.Update(dto);
                // Only changes go to the log, so a quiet poll adds nothing.
                if (before != row.Status)
                    Log($"{row.Title}: {row.Status}");
            }

            // Notices no longer in the job (a new run replaced it) drop out of the list.
            foreach (var gone in ActiveItems.Where(r => !seen.Contains(r.OpportunityId)).ToList())
                ActiveItems.Remove(gone);

            Summary = ActiveItems.Count == 0
                ? "No document downloads running."
                : $"{ActiveItems.Count} notice(s) · {ActiveItems.Count(r => IsFinished(r.State))} finished";
            if (!string.IsNullOrWhiteSpace(result.Message) && result.Message != _lastMessage)
            {
                _lastMessage = result.Message;
                Log(result.Message);
            }
        }
        catch (Exception ex)
        {
            Log("Could not read the download job: " + ex.Message);
        }
    }

    /// <summary>Queued or running notices are still on their way; every other state is an outcome.</summary>
    private static bool IsFinished(string state) =>
        state is not ("" or "queued" or "running");

    private void Log(string line)
    {
        var entry = $"{DateTime.Now:HH:mm:ss}  {line}";
        StatusMessage = string.IsNullOrEmpty(StatusMessage) ? entry : StatusMessage + Environment.NewLine + entry;
    }

    /// <summary>Written out rather than generated so the page's typed bindings can see it.</summary>
    public IAsyncRelayCommand<string?> OpenLinkCommand { get; }

    /// <summary>
    /// Opens a link of the selected notice in the notice browser; without a parameter the first
    /// link the row has (buyer site, signup page, notice).
    /// </summary>
    private Task OpenLinkAsync(string? url)
    {
        var row = SelectedItem;
        var target = new[] { url, row?.BuyerUrl, row?.SignupUrl, row?.Url }
            .FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
        if (target is null)
            return Task.CompletedTask;
        return PortalBrowser.OpenAsync(
            target,
            row?.Title ?? "Notice browser",
            "Finish by hand what the download could not: sign up or log in on the buyer's site, then download the documents.",
            row?.Status,
            row?.OpportunityId);
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();
}
