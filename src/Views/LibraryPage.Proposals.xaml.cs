/*
 * Part of the library page that shows past proposals: showing the page starts the view model's
 * appearing command and listens for saved-proposal messages to refresh the list, and hiding it
 * stops listening. The row template builds one tappable card per proposal with its title, buyer
 * and outcome, and a tap sends that proposal to the view model's select command.
 */
using CommunityToolkit.Mvvm.Messaging;
using ProcurementMaui.Models;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class LibraryPage : ContentPage
{
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Nothing else starts the first load (or the connect redirect) of the view model.
        if (BindingContext is LibraryViewModel shown) shown.AppearingCommand.Execute(null);
        // Pairing this with the unregister in OnDisappearing keeps repeated appearances from
        // registering the same recipient twice, which the messenger rejects.
        WeakReferenceMessenger.Default.Register<ProposalSavedMessage>(this, (_, _) =>
        {
            // The binding context is read when the message arrives, so whichever view model is
            // current at that moment gets refreshed.
            if (BindingContext is LibraryViewModel vm) vm.RefreshCommand.Execute(null);
        });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        WeakReferenceMessenger.Default.Unregister<ProposalSavedMessage>(this);
    }

    private DataTemplate CreateProposalRowTemplate()
    {
        // The factory runs for each row created, so each card gets its own controls.
        return new DataTemplate(() =>
        {
            var card = new Border { Style = FindStyle("RowCard") };

            var tap = new TapGestureRecognizer();
            // Each row's binding context is the proposal, so the command is found on the nearest
            // ancestor whose binding context is a LibraryViewModel.
            tap.SetBinding(TapGestureRecognizer.CommandProperty,
                new Binding("SelectCommand",
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(LibraryViewModel))));
            // The "." path passes the row's proposal object itself as the command parameter.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            card.GestureRecognizers.Add(tap);

            var stack = new VerticalStackLayout { Spacing = 2 };

            var title = new Label { FontAttributes = FontAttributes.Bold };
            title.SetBinding(Label.TextProperty, new Binding(nameof(PastProposalDto.Title)));
            stack.Children.Add(title);

            var buyer = new Label { Style = FindStyle("MutedLabel") };
            buyer.SetBinding(Label.TextProperty, new Binding(nameof(PastProposalDto.Buyer)));
            stack.Children.Add(buyer);

            var outcome = new Label { Style = FindStyle("MutedLabel"), FontSize = 12 };
            outcome.SetBinding(Label.TextProperty, new Binding(nameof(PastProposalDto.Outcome)));
            stack.Children.Add(outcome);

            card.Content = stack;
            return card;
        });
    }
}
