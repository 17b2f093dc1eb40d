/*
 * Builds the mail-and-sources section of the settings page in code, as a single vertical stack of
 * labels, entries, buttons, lists and a slider. Each control binds by member name to a
 * SettingsViewModel property or command. Three local helpers each create a control and bind its
 * main property. Several controls also bind IsVisible, so they appear only when a flag or text is
 * set. No binding source is given here, so every path resolves against the BindingContext that the
 * returned view inherits from its parent.
 */
namespace ProcurementMaui.Views;

using System.Text;
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.ApplicationModel;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Builds a new control tree on each call. The nameof paths make a renamed view-model member
    /// fail to compile, but the bound value types are still only checked at run time.
    /// </summary>
    internal View BuildMailAndSourcesSection()
    {
        Label BoundLabel(string path)
        {
            var label = new Label();
            label.SetBinding(Label.TextProperty, path);
            return label;
        }

        // With isPassword set, the entry masks its text; the bound string itself is unchanged.
        Entry BoundEntry(string path, string placeholder, bool isPassword = false)
        {
            var entry = new Entry { Placeholder = placeholder, IsPassword = isPassword };
            entry.SetBinding(Entry.TextProperty, path);
            return entry;
        }

        // Because the button's Command is bound, MAUI enables or disables it according to the
        // command's CanExecute.
        Button CommandButton(string text, string path)
        {
            var button = new Button { Text = text };
            button.SetBinding(Button.CommandProperty, path);
            return button;
        }

        var sendgridKeySaved = new Label { Text = "A SendGrid key is saved." };
        // The text is fixed and only its visibility is bound, so it reports a saved key without
        // ever showing the key.
        sendgridKeySaved.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.HasSendgridKey));

        var openAdvisedSignup = CommandButton("Open signup page", nameof(SettingsViewModel.OpenAdvisedSignupCommand));
        openAdvisedSignup.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.HasAdvisedSignup));

        var credentialAdvice = BoundLabel(nameof(SettingsViewModel.CredentialAdvice));
        credentialAdvice.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.HasCredentialAdvice));

        var gmailPasswordSaved = new Label { Text = "An app password is saved." };
        gmailPasswordSaved.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.HasGmailPassword));

        // Each portal credential row is drawn with the template from
        // CreatePortalCredentialRowTemplate.
        var portalCredentials = new CollectionView { ItemTemplate = CreatePortalCredentialRowTemplate() };
        portalCredentials.SetBinding(ItemsView.ItemsSourceProperty, nameof(SettingsViewModel.PortalCredentials));

        var mailCheckError = BoundLabel(nameof(SettingsViewModel.MailCheckError));
        // The converter turns MailCheckError into a bool, so null or "" hides the label and any
        // other text shows it.
        mailCheckError.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(SettingsViewModel.MailCheckError), converter: new IsStringNotNullOrEmptyConverter()));

        var newSender = BoundEntry(nameof(SettingsViewModel.NewSender), "Sender address or domain");
        // Pressing Enter in this entry runs the same AddSenderCommand as the Add sender button
        // below, so both paths must behave alike.
        newSender.SetBinding(Entry.ReturnCommandProperty, nameof(SettingsViewModel.AddSenderCommand));

        // Without an ItemTemplate, each sender is displayed as its ToString() text.
        var senders = new CollectionView();
        senders.SetBinding(ItemsView.ItemsSourceProperty, nameof(SettingsViewModel.ProcurementSenders));

        // The threshold is a 0–100 score; the slider's default range of 0–1 would clamp it and
        // write the clamped value back.
        var relevanceThreshold = new Slider { Maximum = 100 };
        // Slider.Value binds two-way by default, so dragging writes the score straight to
        // RelevanceThreshold. Minimum stays at 0.
        relevanceThreshold.SetBinding(Slider.ValueProperty, nameof(SettingsViewModel.RelevanceThreshold));

        var capabilityRules = new CollectionView { ItemTemplate = CreateRuleRowTemplate() };
        capabilityRules.SetBinding(ItemsView.ItemsSourceProperty, nameof(SettingsViewModel.CapabilityRules));

        // The child order here is the on-screen order, top to bottom, with 8 units between items.
        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                BoundLabel(nameof(SettingsViewModel.AzureAiTestStatus)),
                BoundEntry(nameof(SettingsViewModel.FromAddress), "From address"),
                BoundEntry(nameof(SettingsViewModel.SendgridKey), "SendGrid API key", isPassword: true),
                sendgridKeySaved,
                CommandButton("Save email settings", nameof(SettingsViewModel.SaveEmailSettingsCommand)),
                BoundEntry(nameof(SettingsViewModel.NewSourceUrl), "Source URL"),
                CommandButton("Advise", nameof(SettingsViewModel.AdviseNewSourceCommand)),
                openAdvisedSignup,
                credentialAdvice,
                BoundEntry(nameof(SettingsViewModel.GmailAddress), "Gmail address"),
                BoundEntry(nameof(SettingsViewModel.GmailAppPassword), "Gmail app password", isPassword: true),
                gmailPasswordSaved,
                portalCredentials,
                CommandButton("Save credentials", nameof(SettingsViewModel.SaveCredentialsCommand)),
                CommandButton("Add-ons", nameof(SettingsViewModel.OpenAddonsCommand)),
                BoundLabel(nameof(SettingsViewModel.GmailTestStatus)),
                BoundLabel(nameof(SettingsViewModel.NbonTestStatus)),
                BoundLabel(nameof(SettingsViewModel.BidsTestStatus)),
                BoundLabel(nameof(SettingsViewModel.OntarioTestStatus)),
                BoundLabel(nameof(SettingsViewModel.SapBnTestStatus)),
                BoundLabel(nameof(SettingsViewModel.CredError)),
                CommandButton("Refresh mail check", nameof(SettingsViewModel.RefreshMailCheckCommand)),
                BoundLabel(nameof(SettingsViewModel.MailCheckSummary)),
                BoundLabel(nameof(SettingsViewModel.MailCheckDetail)),
                mailCheckError,
                newSender,
                CommandButton("Add sender", nameof(SettingsViewModel.AddSenderCommand)),
                senders,
                relevanceThreshold,
                BoundLabel(nameof(SettingsViewModel.ProfileVersion)),
                CommandButton("Add capability rule", nameof(SettingsViewModel.AddCapabilityRuleCommand)),
                capabilityRules,
            }
        };
    }
}
