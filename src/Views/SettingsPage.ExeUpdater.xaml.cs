using System;
using System.Diagnostics;
using ProcurementMaui.Models;
using ProcurementMaui.Abstractions;
using Microsoft.Maui.Controls;
using ProcurementMaui.Services;
#if WINDOWS
using ProcurementMaui.Services.Barcode;
#endif
using Microsoft.Maui.ApplicationModel;
#if ANDROID
using Android.Content;
using Android.Net;
#endif
#if IOS
using UIKit;
using Foundation;
#endif

namespace ProcurementMaui.Views;

public partial class SettingsPage : ContentPage
{
    async void OnCheckUpdatesClicked(object sender, EventArgs e)
    {
        var btn = (Button)sender;
        btn.IsEnabled = false;

        try
        {
            // 1) mostra subito la copertura nella UI, così non resta il vecchio numero
            System.Diagnostics.Debug.WriteLine("[UI] UpdateQuickFlagsAsync() START");
            await UpdateQuickFlagsAsync();
            System.Diagnostics.Debug.WriteLine("[UI] UpdateQuickFlagsAsync() END");

            // 2) controlla aggiornamenti EXE
            var (isNewer, remoteLabel, location) = await UpdateService.CheckForUpdatesAsync();
            if (isNewer != IsNewer.StrictlyTrue || string.IsNullOrWhiteSpace(location))
            {
                await DisplayAlert("Aggiornamenti", $"Nessuna versione nuova rilevata ({remoteLabel}).", "OK");
                return;
            }

            // 3) aggiornamento disponibile → conferma e lancia installer
            var answer = await DisplayAlert(
                "Aggiornamento disponibile",
                $"È disponibile la versione {remoteLabel}.\nVuoi scaricare ed eseguire l’installer ora?",
                "Installa", "Annulla");
            if (!answer) return;

#if ANDROID
            await InstallManager.RunInstallerAsync(location);
#else
            var (ok, log) = await UpdateService.DownloadAndRunInstallerWithLogAsync(location);
            // disabilita il pulsante EXE se la latest non lo consente
            bool canUseExeNow = await UpdateService.CanUseExeNowAsync("lantefen", "ProcurementMAUI");
            UpdateService.ExeAllowed.Value = canUseExeNow;

            if (ok)
            {
                await DisplayAlert("Installer avviato",
                    "L’installer è stato avviato. Questa app verrà chiusa per completare l’aggiornamento.", "OK");
                Environment.Exit(0);
            }
            else
            {
                await DisplayAlert("Errore",
                    log is { Length: > 0 }
                        ? $"Impossibile eseguire l’installer.\n\n{log}"
                        : "Impossibile eseguire l’installer.",
                    "OK");
            }
#endif
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }
}
