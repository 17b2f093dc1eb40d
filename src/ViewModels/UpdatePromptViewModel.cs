using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// The update prompt (modal, pushed by AppUpdateService): offers the newer installer, downloads it
/// with progress, has the service check its SHA-256 and hands over to the installer step.
/// Later remembers the version so it is not offered on its own again.
/// </summary>
public sealed partial class UpdatePromptViewModel : ObservableObject
{
    private readonly AppUpdateService _updates;
    private readonly AppUpdateCheckResult _check;

    [ObservableProperty] private string _heading;
    [ObservableProperty] private string _message;
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private bool _showProgress;
    [ObservableProperty] private bool _canStart = true;
    [ObservableProperty] private bool _canDismiss = true;
    [ObservableProperty] private bool _canClose;

    public UpdatePromptViewModel(AppUpdateService updates, AppUpdateCheckResult check)
    {
        _updates = updates;
        _check = check;
        Heading = string.IsNullOrWhiteSpace(check.RemoteVersion)
            ? "Update available"
            : $"Keryx {check.RemoteVersion} is available";
        Message = check.Message ?? $"A newer version is published (you have {check.LocalVersion}).";
    }

    /// <summary>The page pops the modal.</summary>
    public event EventHandler? CloseRequested;

    [RelayCommand]
    private async Task StartUpdateAsync()
    {
        // Nothing can be pressed while the download runs; a failure gives the buttons back.
        CanStart = false;
        CanDismiss = false;
        CanClose = false;
        Error = "";
        ShowProgress = true;
        var total = _check.Package?.SizeBytes ?? 0;
        Progress = 0;
        ProgressText = AppUpdatePlatform.FormatDownloadProgress(0, total);
        var progress = new Progress<double>(p =>
        {
            Progress = p;
            ProgressText = AppUpdatePlatform.FormatDownloadProgress((long)(p * total), total);
        });

        var downloaded = false;
        try
        {
            // Throws when the file's SHA-256 differs from the published one (the file is deleted).
            await _updates.DownloadReadyAsync(_check, progress);
            downloaded = true;
            Progress = 1;
            ProgressText = "Download verified. Starting the installer…";
            Message = "Keryx closes while the installer runs and reopens on the last page.";
            await _updates.ApplyAndRelaunchAsync();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            // A verified download stays shown when only the installer step failed.
            ShowProgress = downloaded;
            CanStart = true;
            CanDismiss = true;
            CanClose = true;
        }
    }

    [RelayCommand]
    private void Later()
    {
        _updates.Dismiss(_check.RemoteVersion ?? "");
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
