/*
 * Builds the settings page's Matching, Fit overview and About parts in code as three vertical
 * stacks of buttons, editable lists and text labels, all bound by property path. BuildContent
 * assembles the stacks. BuildRuleSection turns each list, with its Add command and row template,
 * into a titled block. BuildBoundLabel makes word-wrapped text labels, and BuildMessageLabel
 * builds on it so a label disappears while its string is empty.
 */
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views
{
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Builds the Matching, Fit overview and About parts; the page puts each into its named
        /// section. Nothing here sets a BindingContext: every path resolves against the page's
        /// SettingsViewModel.
        /// </summary>
        private static (View Matching, View Fit, View About) BuildContent()
        {
            // Each button gets only a Command binding, so MAUI enables or disables it from that
            // command's CanExecute rather than from a separate IsEnabled binding.
            var saveButton = new Button { Text = "Save matching profile" };
            saveButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.SaveMatchingCommand));

            var refreshButton = new Button { Text = "Refresh overview" };
            refreshButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.RefreshFitOverviewCommand));

            var helpButton = new Button { Text = "Help" };
            helpButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.OpenHelpCommand));

            var helpContentsButton = new Button { Text = "Help contents" };
            helpContentsButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.OpenHelpContentsCommand));

            var updateButton = new Button { Text = "Check for updates" };
            updateButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.CheckForUpdatesCommand));

            // Both properties follow IsBusy, so the spinner both stops and leaves the layout when
            // the view model is idle, rather than leaving a blank gap.
            var busyIndicator = new ActivityIndicator();
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(SettingsViewModel.IsBusy));
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.IsBusy));

            // Each section receives its own new template from its Create call. The two rule lists
            // share one row layout, while weights and bands have their own. The ProfileError label
            // is built without a visibility binding, so it stays in the stack even when its text
            // is empty.
            var matching = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    BuildRuleSection("Procurement rules", nameof(SettingsViewModel.AddProcurementRuleCommand), nameof(SettingsViewModel.ProcurementRules), CreateRuleRowTemplate()),
                    BuildRuleSection("Negative rules", nameof(SettingsViewModel.AddNegativeRuleCommand), nameof(SettingsViewModel.NegativeRules), CreateRuleRowTemplate()),
                    BuildRuleSection("Field weights", nameof(SettingsViewModel.AddFieldWeightCommand), nameof(SettingsViewModel.FieldWeights), CreateWeightRowTemplate()),
                    BuildRuleSection("Score bands", nameof(SettingsViewModel.AddBandCommand), nameof(SettingsViewModel.Bands), CreateBandRowTemplate()),
                    saveButton,
                    BuildBoundLabel(nameof(SettingsViewModel.ProfileError), Colors.Red),
                }
            };

            // Only FitOverviewError collapses while empty. The summary, rule, prompt and excerpt
            // labels stay in place and simply show whatever text their properties hold.
            var fit = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    BuildHeader("Fit overview"),
                    refreshButton,
                    BuildMessageLabel(nameof(SettingsViewModel.FitOverviewError), Colors.Red),
                    BuildBoundLabel(nameof(SettingsViewModel.FitHeuristicsSummary)),
                    BuildBoundLabel(nameof(SettingsViewModel.FitCapabilityRulesText)),
                    BuildBoundLabel(nameof(SettingsViewModel.FitExclusionRulesText)),
                    BuildBoundLabel(nameof(SettingsViewModel.FitLearnedTermsText)),
                    BuildBoundLabel(nameof(SettingsViewModel.FitAiSummary)),
                    BuildBoundLabel(nameof(SettingsViewModel.FitSystemPromptText)),
                    BuildBoundLabel(nameof(SettingsViewModel.FitTriagePromptText)),
                    BuildBoundLabel(nameof(SettingsViewModel.FitCatalogExcerptText)),
                    BuildBoundLabel(nameof(SettingsViewModel.FitTriageExcerptText)),
                }
            };

            // UpdateStatusText passes a null colour, so it keeps the default text colour but,
            // unlike StatusMessage below it, is hidden until it has text.
            var about = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    BuildHeader("About"),
                    BuildBoundLabel(nameof(SettingsViewModel.AppVersionText)),
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children = { helpButton, helpContentsButton, updateButton }
                    },
                    BuildMessageLabel(nameof(SettingsViewModel.UpdateStatusText), null),

                    busyIndicator,
                    BuildBoundLabel(nameof(SettingsViewModel.StatusMessage))
                }
            };

            // The page's MainScroll scrolls all sections as one, so these parts carry no scroll
            // view of their own.
            return (matching, fit, about);
        }

        private static Label BuildHeader(string text)
        {
            return new Label { Text = text, FontSize = 18, FontAttributes = FontAttributes.Bold };
        }

        /// <summary>
        /// Builds a header with its Add button beside it, over a CollectionView bound to itemsPath;
        /// both paths are taken by name from SettingsViewModel, so renaming a member there breaks
        /// the binding without a compile error unless nameof is kept. Each row is edited in place
        /// through itemTemplate.
        /// </summary>
        private static View BuildRuleSection(string title, string addCommandPath, string itemsPath, DataTemplate itemTemplate)
        {
            // The Add button sits beside the section title. Its Command, like the list source, is
            // resolved by string path, so a wrong path gives no command and the button does
            // nothing.
            var addButton = new Button { Text = "Add" };
            addButton.SetBinding(Button.CommandProperty, addCommandPath);

            var list = new CollectionView { ItemTemplate = itemTemplate };
            // ItemsSource comes from the named collection. Row edits therefore act on the view
            // model's items, which SaveMatchingCommand can then persist.
            list.SetBinding(ItemsView.ItemsSourceProperty, itemsPath);

            // The title and Add button share a horizontal row with 8 units of spacing, and the
            // list sits below them with 6 units of spacing.
            return new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children = { BuildHeader(title), addButton }
                    },
                    list
                }
            };
        }

        /// <summary>
        /// A null textColor skips the assignment, so the label keeps the platform or style default
        /// instead of being forced to one colour.
        /// </summary>
        private static Label BuildBoundLabel(string path, Color? textColor = null)
        {
            var label = new Label { LineBreakMode = LineBreakMode.WordWrap };
            if (textColor is not null)
                label.TextColor = textColor;
            label.SetBinding(Label.TextProperty, path);
            return label;
        }

        private static Label BuildMessageLabel(string path, Color? textColor)
        {
            var label = BuildBoundLabel(path, textColor);
            // Visibility binds to the same path as the text through the toolkit converter. For
            // example, null or "" hides the label and "Network error" shows it, while a
            // whitespace-only string counts as non-empty and stays visible.
            label.SetBinding(VisualElement.IsVisibleProperty, new Binding(path, converter: new IsStringNotNullOrEmptyConverter()));
            return label;
        }
    }
}
