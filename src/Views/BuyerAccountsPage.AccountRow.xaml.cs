/*
 * Builds, in code, the DataTemplate for one buyer-account row: a card whose labels, entries and
 * button visibility bind to a BuyerAccountRow item, and whose buttons send clicks to the page's
 * OnCreateAccount, OnOpenLogin, OnOpenBuyer, OnSave and OnClearPassword handlers. Styles, colors
 * and a converter are looked up by key through FindResource, which checks the page's resources
 * before the application's. Each time the template is instantiated the factory builds fresh
 * controls and setters, while the click handlers stay instance methods of the page. The
 * theme-aware danger color is made by calling the AppThemeBinding markup extension by hand and
 * giving it the service context a XAML loader would normally supply.
 */
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class BuyerAccountsPage : ContentPage
{
    /// <summary>
    /// Page-level keys win over application-level ones. If neither dictionary has the key, the
    /// indexer on Application.Current.Resources throws instead of returning null, so every key used
    /// below must exist in one of the two.
    /// </summary>
    private object FindResource(string key) =>
        Resources.TryGetValue(key, out var value) ? value : Application.Current.Resources[key];

    /// <summary>
    /// Everything inside the lambda is created again for each row, so the bindings resolve against
    /// that row's BindingContext, expected to be a BuyerAccountRow.
    /// </summary>
    private DataTemplate CreateAccountRowTemplate() => new DataTemplate(() =>
    {
        var nameLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = 14,
            LineBreakMode = LineBreakMode.WordWrap
        };
        nameLabel.SetBinding(Label.TextProperty, new Binding(nameof(BuyerAccountRow.Name)));

        var hostLabel = new Label
        {
            Style = (Style)FindResource("MutedLabel"),
            FontSize = 12
        };
        hostLabel.SetBinding(Label.TextProperty, new Binding(nameof(BuyerAccountRow.Host)));

        var nameStack = new VerticalStackLayout
        {
            Spacing = 2,
            Children = { nameLabel, hostLabel }
        };

        var statusLabel = new Label
        {
            FontSize = 12,
            HorizontalTextAlignment = TextAlignment.End
        };
        statusLabel.SetBinding(Label.TextProperty, new Binding(nameof(BuyerAccountRow.StatusLine)));

        // This setter's Value is a theme binding, not a fixed color, so the danger color follows
        // light and dark theme switches while the trigger is active.
        var textColorSetter = new Setter { Property = Label.TextColorProperty };
        var dangerColor = new AppThemeBindingExtension
        {
            Light = FindResource("AppDanger"),
            Dark = FindResource("AppDangerDark")
        };
        // ProvideValue needs an IProvideValueTarget that names the receiving object and property.
        // Here that is the Setter's Value property, the same target the XAML loader would pass.
        var serviceProvider = new XamlServiceProvider();
        serviceProvider.Add(typeof(IProvideValueTarget),
            new ValueTargetProvider(textColorSetter, typeof(Setter).GetProperty(nameof(Setter.Value))));
        textColorSetter.Value = ((IMarkupExtension<BindingBase>)dangerColor).ProvideValue(serviceProvider);

        // The setters apply only while NeedsAccount matches the trigger value. When the condition
        // stops holding, the label goes back to its earlier color and font weight.
        var needsAccountTrigger = new DataTrigger(typeof(Label))
        {
            Binding = new Binding(nameof(BuyerAccountRow.NeedsAccount)),
            Value = "True"
        };
        needsAccountTrigger.Setters.Add(textColorSetter);
        needsAccountTrigger.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
        statusLabel.Triggers.Add(needsAccountTrigger);

        var countLabel = new Label
        {
            Style = (Style)FindResource("MutedLabel"),
            FontSize = 11,
            HorizontalTextAlignment = TextAlignment.End
        };
        countLabel.SetBinding(Label.TextProperty, new Binding(nameof(BuyerAccountRow.CountLine)));

        var statusStack = new VerticalStackLayout
        {
            HorizontalOptions = LayoutOptions.End,
            Spacing = 1,
            Children = { statusLabel, countLabel }
        };

        // The name stack takes the leftover width (Star) and wraps. The status stack in column 1
        // sizes to its content (Auto), so long names move to new lines instead of squeezing the
        // status text.
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };
        header.Add(nameStack);
        header.Add(statusStack, 1);

        // Limited to one line and cut off at the end, so a long sample never makes the card
        // taller.
        var sampleLabel = new Label
        {
            Style = (Style)FindResource("MutedLabel"),
            FontSize = 12,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        sampleLabel.SetBinding(Label.TextProperty, new Binding(nameof(BuyerAccountRow.SampleLine)));

        var notesLabel = new Label
        {
            FontSize = 11,
            LineBreakMode = LineBreakMode.WordWrap
        };
        notesLabel.SetBinding(Label.TextProperty, new Binding(nameof(BuyerAccountRow.Notes)));
        // Visibility is Notes passed through the StringNotEmptyConverter resource, which keeps the
        // note row out of the six-unit spacing when there is nothing to show.
        notesLabel.SetBinding(VisualElement.IsVisibleProperty,
            new Binding(nameof(BuyerAccountRow.Notes), converter: (IValueConverter)FindResource("StringNotEmptyConverter")));

        var reuseLabel = new Label
        {
            Style = (Style)FindResource("MutedLabel"),
            FontSize = 12
        };
        // ReusesGroupName fills {0}. Visibility is bound separately to HasReuse, so the formatted
        // text can exist while it is hidden.
        reuseLabel.SetBinding(Label.TextProperty,
            new Binding(nameof(BuyerAccountRow.ReusesGroupName), stringFormat: "Uses the {0} login — one account covers this family."));
        reuseLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(BuyerAccountRow.HasReuse)));

        var createAccountButton = new Button
        {
            Text = "Create account",
            Style = (Style)FindResource("SecondaryButton"),
            Margin = new Thickness(0, 0, 8, 8)
        };
        createAccountButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(BuyerAccountRow.HasSignup)));
        createAccountButton.Clicked += OnCreateAccount;

        var openLoginButton = new Button
        {
            Text = "Open login",
            Style = (Style)FindResource("SecondaryButton"),
            Margin = new Thickness(0, 0, 8, 8)
        };
        openLoginButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(BuyerAccountRow.HasLogin)));
        openLoginButton.Clicked += OnOpenLogin;

        // Unlike the other two link buttons it has no visibility binding, so it appears on every
        // row.
        var openBuyerButton = new Button
        {
            Text = "Open buyer site",
            Style = (Style)FindResource("SecondaryButton"),
            Margin = new Thickness(0, 0, 8, 8)
        };
        openBuyerButton.Clicked += OnOpenBuyer;

        // Buttons that don't fit wrap to a new line. Each button's right and bottom margin of 8
        // provides the gap both along a line and between wrapped lines.
        var linkButtons = new FlexLayout
        {
            Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
            AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.Center,
            JustifyContent = Microsoft.Maui.Layouts.FlexJustify.Start,
            Children = { createAccountButton, openLoginButton, openBuyerButton }
        };

        var usernameEntry = new Entry { Placeholder = "Username / email" };
        // Entry.Text binds two-way by default, so typing writes straight back into the row's
        // Username. The password entry below works the same way.
        usernameEntry.SetBinding(Entry.TextProperty, new Binding(nameof(BuyerAccountRow.Username)));

        var passwordEntry = new Entry
        {
            IsPassword = true,
            Placeholder = "Password (leave blank to keep)"
        };
        passwordEntry.SetBinding(Entry.TextProperty, new Binding(nameof(BuyerAccountRow.Password)));

        var saveButton = new Button
        {
            Text = "Save to vault",
            Margin = new Thickness(0, 0, 8, 8)
        };
        saveButton.Clicked += OnSave;

        var clearPasswordButton = new Button
        {
            Text = "Clear password",
            Style = (Style)FindResource("SecondaryButton"),
            Margin = new Thickness(0, 0, 8, 8)
        };
        // Shown only when HasPassword is true, so there is never an offer to clear a password that
        // isn't stored.
        clearPasswordButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(BuyerAccountRow.HasPassword)));
        clearPasswordButton.Clicked += OnClearPassword;

        var vaultButtons = new FlexLayout
        {
            Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
            AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.Center,
            Children = { saveButton, clearPasswordButton }
        };

        // Stacks the sections from top to bottom: header, sample, notes, reuse hint, links, then
        // the credential fields with their vault actions.
        return new Border
        {
            Style = (Style)FindResource("RowCard"),
            Padding = new Thickness(12, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    header,
                    sampleLabel,
                    notesLabel,
                    reuseLabel,
                    linkButtons,
                    usernameEntry,
                    passwordEntry,
                    vaultButtons
                }
            }
        };
    });
}
