/*
 * Settings screen whose XAML sections are joined by code-built parts: the constructor places those
 * parts into their host views, binds the page to the settings view model and scrolls to a section
 * whenever the view model's HelpSection changes. Each appearance runs the view model's appearing
 * command. The row templates build editable rows for rules, score bands and portal logins, and
 * their buttons reach view model commands through a relative binding, passing the row's own item
 * as the parameter.
 */
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using ProcurementMaui.Models;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// The DI entry (AppShell's settings section). The parameterless constructor builds the XAML
    /// sections; the code-built parts go into their hosts here, and the menu's "Go to:" picks
    /// arrive as HelpSection changes.
    /// </summary>
    public SettingsPage(SettingsViewModel viewModel) : this()
    {
        MailAndSourcesHost.Content = BuildMailAndSourcesSection();
        // BuildContent hands back three separate views, one each for the Matching, Fit and About
        // hosts, unpacked here by position.
        var (matching, fit, about) = BuildContent();
        MatchingHost.Content = matching;
        FitHost.Content = fit;
        AboutHost.Content = about;
        BindingContext = viewModel;
        // The handler reacts only to HelpSection; every other property change is ignored. Setting
        // HelpSection to the same text again may not raise the event, so picking the same menu
        // entry twice may not scroll a second time.
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsViewModel.HelpSection))
                ScrollToSection(viewModel.HelpSection);
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Each visit reloads what the server holds, the fit overview and the mail check.
        if (BindingContext is SettingsViewModel vm) vm.AppearingCommand.Execute(null);
    }

    /// <summary>Row buttons reach the page's view model past the row's own binding context.</summary>
    private static Binding RowCommand(string path) =>
        new(path, source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(SettingsViewModel)));

    /// <summary>A capability, procurement or negative rule, edited in place.</summary>
    private static DataTemplate CreateRuleRowTemplate() => new(() =>
    {
        var name = new Entry { Placeholder = "Rule name" };
        name.SetBinding(Entry.TextProperty, new Binding(nameof(WeightedRuleDto.Name), BindingMode.TwoWay));
        var weight = new Entry { Placeholder = "Weight", Keyboard = Keyboard.Numeric };
        weight.SetBinding(Entry.TextProperty, new Binding(nameof(WeightedRuleDto.Weight), BindingMode.TwoWay));
        // TermsText splits on commas when written back, so the terms list stays clean.
        var terms = new Entry { Placeholder = "Terms, comma separated" };
        // Binding goes to TermsText and not to the terms list itself. This way the user types one
        // comma-separated string.
        terms.SetBinding(Entry.TextProperty, new Binding(nameof(WeightedRuleDto.TermsText), BindingMode.TwoWay));
        var remove = new Button { Text = "Remove" };
        remove.SetBinding(Button.CommandParameterProperty, new Binding("."));
        // The rule rows and the band rows both use RemoveMatchingRowCommand with the row item as
        // the parameter. That command therefore receives either a WeightedRuleDto or a
        // ScoreBandDto.
        remove.SetBinding(Button.CommandProperty, RowCommand(nameof(SettingsViewModel.RemoveMatchingRowCommand)));

        // The weight column is fixed at 80 and the button column fits its content. The remaining
        // width is split one star to the name and two stars to the terms: with 300 left over, the
        // name gets 100 and the terms 200.
        var grid = new Grid
        {
            ColumnSpacing = 6,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(80)),
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        grid.Add(name, 0, 0);
        grid.Add(weight, 1, 0);
        grid.Add(terms, 2, 0);
        grid.Add(remove, 3, 0);
        return grid;
    });

    private static DataTemplate CreateBandRowTemplate() => new(() =>
    {
        var name = new Entry { Placeholder = "Band name" };
        name.SetBinding(Entry.TextProperty, new Binding(nameof(ScoreBandDto.Name), BindingMode.TwoWay));
        var minimum = new Entry { Placeholder = "Minimum score", Keyboard = Keyboard.Numeric };
        minimum.SetBinding(Entry.TextProperty, new Binding(nameof(ScoreBandDto.Minimum), BindingMode.TwoWay));
        var remove = new Button { Text = "Remove" };
        remove.SetBinding(Button.CommandParameterProperty, new Binding("."));
        remove.SetBinding(Button.CommandProperty, RowCommand(nameof(SettingsViewModel.RemoveMatchingRowCommand)));

        var grid = new Grid
        {
            ColumnSpacing = 6,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(120)),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        grid.Add(name, 0, 0);
        grid.Add(minimum, 1, 0);
        grid.Add(remove, 2, 0);
        return grid;
    });

    /// <summary>One portal login: what is stored, and a button that clears its password.</summary>
    private static DataTemplate CreatePortalCredentialRowTemplate() => new(() =>
    {
        var summary = new Label { VerticalOptions = LayoutOptions.Center };
        summary.SetBinding(Label.TextProperty, nameof(PortalCredentialRow.Summary));
        var clear = new Button { Text = "Clear password" };
        // The clear button is visible only while HasPassword is true, so a login with no stored
        // password shows just its summary.
        clear.SetBinding(VisualElement.IsVisibleProperty, nameof(PortalCredentialRow.HasPassword));
        clear.SetBinding(Button.CommandParameterProperty, new Binding("."));
        clear.SetBinding(Button.CommandProperty, RowCommand(nameof(SettingsViewModel.ClearPortalPasswordCommand)));
        return new HorizontalStackLayout { Spacing = 8, Children = { summary, clear } };
    });

    private async void ScrollToSection(string? section)
    {
        // Several menu labels lead to the same section; for example, "Email", "Email settings" and
        // "Credentials" all pick EmailSection. Any other value, null included, falls to the
        // discard arm and gives null.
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
        // When there is no matching section, nothing scrolls. Otherwise the chosen Border is
        // scrolled, with animation, to the top of MainScroll.
        if (target != null)
            await MainScroll.ScrollToAsync(target, ScrollToPosition.Start, animated: true);
    }
}
