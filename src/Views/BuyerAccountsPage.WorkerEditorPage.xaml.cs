/*
 * Defines a MAUI page whose binding context is the shared WorkerViewModel instance, and a static
 * factory for a DataTemplate that lays out one BuyerAccountRow as a vertical stack of bound
 * controls. The constructor loads the XAML layout first and then assigns the binding context. If
 * reading the shared model throws, the error is logged and the page is left without a binding
 * context instead of failing to construct.
 */
using Microsoft.Maui.Controls;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class BuyerAccountsPage : ContentPage
{
    public BuyerAccountsPage()
    {
        // Loads the XAML-declared elements so the binding context set next applies to them.
        InitializeComponent();
        try
        {
            BindingContext = WorkerViewModel.Shared;
        }
        catch
        {
            // Only this fixed tag is logged; the caught exception's details are not recorded.
            AppLogService.LogError("BuyerAccountsPage.BindingContext");
        }
    }

    // Row layout for a single buyer account.
    private static DataTemplate CreateAccountRowTemplate() => new DataTemplate(() =>
    {
        // The factory runs once per row, so each row gets its own controls. The nameof paths are
        // plain strings resolved at runtime against the row's binding context.
        var name = new Entry();
        name.SetBinding(Entry.TextProperty, nameof(BuyerAccountRow.Name), BindingMode.TwoWay);

        var host = new Entry();
        host.SetBinding(Entry.TextProperty, nameof(BuyerAccountRow.Host), BindingMode.TwoWay);

        var status = new Label();
        status.SetBinding(Label.TextProperty, nameof(BuyerAccountRow.StatusLine));

        var needsAccount = new CheckBox();
        needsAccount.SetBinding(CheckBox.IsCheckedProperty, nameof(BuyerAccountRow.NeedsAccount), BindingMode.TwoWay);

        var count = new Label();
        count.SetBinding(Label.TextProperty, nameof(BuyerAccountRow.CountLine));

        var sample = new Label();
        sample.SetBinding(Label.TextProperty, nameof(BuyerAccountRow.SampleLine));

        var notes = new Entry();
        notes.SetBinding(Entry.TextProperty, nameof(BuyerAccountRow.Notes), BindingMode.TwoWay);

        // Both this Editor and the notes Entry write Notes two-way, so either can edit it.
        var notesEditor = new Editor { AutoSize = EditorAutoSizeOption.TextChanges };
        notesEditor.SetBinding(Editor.TextProperty, nameof(BuyerAccountRow.Notes), BindingMode.TwoWay);

        var reusesGroup = new Entry();
        reusesGroup.SetBinding(Entry.TextProperty, nameof(BuyerAccountRow.ReusesGroupName), BindingMode.TwoWay);

        var reuse = new Label { Text = "Reuse" };
        // The label text is fixed; only its visibility follows HasReuse.
        reuse.SetBinding(VisualElement.IsVisibleProperty, nameof(BuyerAccountRow.HasReuse));

        var signup = new Label { Text = "Signup" };
        signup.SetBinding(VisualElement.IsVisibleProperty, nameof(BuyerAccountRow.HasSignup));

        var login = new Label { Text = "Login" };
        login.SetBinding(VisualElement.IsVisibleProperty, nameof(BuyerAccountRow.HasLogin));

        var username = new Entry();
        username.SetBinding(Entry.TextProperty, nameof(BuyerAccountRow.Username), BindingMode.TwoWay);

        // The input is masked on screen, but the value is still written two-way to Password.
        var password = new Entry { IsPassword = true };
        password.SetBinding(Entry.TextProperty, nameof(BuyerAccountRow.Password), BindingMode.TwoWay);

        var hasPassword = new CheckBox();
        hasPassword.SetBinding(CheckBox.IsCheckedProperty, nameof(BuyerAccountRow.HasPassword), BindingMode.TwoWay);

        // Children appear top to bottom in this order, 4 units apart.
        return new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                name,
                host,
                status,
                needsAccount,
                count,
                sample,
                notes,
                notesEditor,
                reusesGroup,
                reuse,
                signup,
                login,
                username,
                password,
                hasPassword
            }
        };
    });
}
