/*
 * Handles the settings page actions for creating backups, opening the backup folder and editing
 * method options. The page binds to the main page's view model when one exists, so its changes
 * show up there. Method edits commit pending editor input, change the option list, normalize and
 * refresh the view model, then rebind the editor control.
 */
using Microsoft.Maui.Storage;
using ProcurementMaui.Controls;
using ProcurementMaui.Models;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class SettingsPage : ContentPage
{
    public SettingsPage()
    {
        InitializeComponent();
        // With no current main page, a new MainViewModel is used, so edits stay out of any main
        // page.
        BindingContext = MainPage.Current?.ViewModel ?? new MainViewModel();
        RebuildMethodBandEditors();
    }

    private async void OnCreateBackupClicked(object? sender, EventArgs e)
    {
        if (BindingContext is not MainViewModel viewModel)
        {
            return;
        }

        var path = await viewModel.CreateBackupAsync();
        if (!string.IsNullOrWhiteSpace(path))
        {
            viewModel.SettingsMessage = $"Створено резервну копію:\n{path}";
        }
    }

    private async void OnOpenBackupFolderClicked(object? sender, EventArgs e)
    {
        if (BindingContext is not MainViewModel viewModel)
        {
            return;
        }

        var folder = viewModel.GetBackupFolder();
        // The folder is created before launching. If the launch throws, its path is shown in the
        // message and an alert.
        Directory.CreateDirectory(folder);

        try
        {
            await Launcher.Default.OpenAsync(new ReadOnlyFileRequest(folder));
        }
        catch
        {
            viewModel.SettingsMessage = folder;
            await DisplayAlertAsync("Папка резервних копій", folder, "OK");
        }
    }

    private void OnAddMethodClicked(object? sender, EventArgs e)
    {
        // Committing first keeps in-progress edits from being lost when the control rebinds
        // afterwards.
        MethodSettingsControl.CommitAllEditors();
        var viewModel = MethodSettingsControl.CurrentViewModel;
        viewModel?.MethodOptions.Add(new MethodOptionDto { Code = "NEW", Name = "Новий метод", RiskWeight = 35 });
        viewModel?.NormalizeMethodAndScoreSettings();
        viewModel?.RefreshAfterSettingsChanged();
        MethodSettingsControl.RebindFromCurrentViewModel();
    }

    private void OnResetMethodBandColorsClicked(object? sender, EventArgs e)
    {
        // Does nothing if the resource is missing, is not an ICommand, or cannot execute.
        if (Resources.TryGetValue("ResetMethodBandColorsCommand", out var commandValue)
            && commandValue is System.Windows.Input.ICommand command
            && command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    private void RebuildMethodBandEditors()
    {
        MethodSettingsControl.RebindFromCurrentViewModel();
    }

}
