using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class SettingsPage : ContentPage
{
    private async void ScrollToSection(string? section)
    {
        // Labels match exactly and case-sensitively, and several aliases can share one section,
        // e.g. "Email", "Email settings" and "Credentials". A null or unrecognised label falls
        // through to null.
        Border? target = section switch
        {
            "Appearance"       => AppearanceSection,
            "API" or "API connection"     => ApiSection,
            "Azure" or "Azure Key Vault"         => KeyVaultSection,
            "Azure AI"         => AzureAiSection,
            "Email settings" or "Email" or "Credentials" => EmailSection,
            "Email senders"    => SendersSection,
            "Matching"         => MatchingSection,
            "Fit" or "Fit overview"       => FitSection,
            "Help"             => HelpSection,
            _                  => null,
        };
        // Scrolls only for a known section, bringing its top edge to the start of the view with
        // animation. Unknown labels do nothing.
        if (target != null)
            await MainScroll.ScrollToAsync(target, ScrollToPosition.Start, animated: true);
    }
}
