/*
 * Backs the log page, which shows recent log entries from the API and lets the user start or stop
 * the API's automatic check. Each action runs through RunBusyAsync and reports its result in
 * StatusMessage. When the page appears, it sends the user to the connect route if the session
 * needs sign-in. Otherwise it loads the entries.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

public partial class LogViewModel : BaseViewModel
{
    private readonly ApiClient _api;
    private readonly AppSession _session;

    public ObservableCollection<LogItemDto> Items { get; } = new();

    public LogViewModel(ApiClient api, AppSession session)
    {
        _api = api;
        _session = session;
        Title = "Log";
    }

    [RelayCommand]
    private async Task AppearingAsync()
    {
        // Without sign-in the page navigates away and skips loading, so Items keeps whatever it
        // held before.
        if (_session.AuthNeeded)
        {
            await Shell.Current.GoToAsync("//connect");
            return;
        }
        await LoadAsync();
    }

    [RelayCommand] private async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private async Task ShowPageMenuAsync()
    {
        // The labels must match the case strings exactly; if the sheet is dismissed, no case
        // matches and nothing happens.
        var action = await Helpers.PageActions.SheetAsync("Log", "Help for this page", "Refresh", "Start auto-check", "Stop auto-check", "Back to Settings");
        switch (action)
        {
            case "Help for this page": await Helpers.AppHelp.ShowContextAsync(); break;
            case "Refresh": await RefreshAsync(); break;
            case "Start auto-check": await StartAutoAsync(); break;
            case "Stop auto-check": await StopAutoAsync(); break;
            case "Back to Settings": await Shell.Current.GoToAsync("//settings"); break;
        }
    }

    [RelayCommand]
    private async Task StartAutoAsync()
    {
        await RunBusyAsync(async () =>
        {
            await _api.StartAutoFetcherAsync();
            // The status is set only after the API call returns.
            StatusMessage = "Auto-check started";
        });
    }

    [RelayCommand]
    private async Task StopAutoAsync()
    {
        await RunBusyAsync(async () =>
        {
            await _api.StopAutoFetcherAsync();
            StatusMessage = "Auto-check stopped";
        });
    }

    private async Task LoadAsync()
    {
        await RunBusyAsync(async () =>
        {
            // The list is cleared before the fetch, so a refresh replaces the entries instead of
            // appending to them.
            Items.Clear();
            // At most 200 entries are requested.
            var logs = await _api.LogsAsync(200);
            foreach (var d in logs) Items.Add(d);
            StatusMessage = $"{Items.Count} log entries";
        });
    }
}
