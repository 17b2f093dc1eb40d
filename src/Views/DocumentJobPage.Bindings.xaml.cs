/*
 * Wires the job page's URL entries, buyer checkbox, link buttons, log editor and item list to a
 * DocumentJobViewModel through typed bindings, resolved against each control's binding context.
 */
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class DocumentJobPage : ContentPage
{
    private static void BindJobControls(
        Entry signupUrlEntry,
        Button openSignupUrlButton,
        Entry urlEntry,
        CheckBox hasBuyerCheckBox,
        Button openBuyerUrlButton,
        Entry buyerUrlEntry,
        Editor logEditor,
        CollectionView itemsView)
    {
        // The ?. path means these two-way fields read as null while SelectedItem is null.
        signupUrlEntry.SetBinding(Entry.TextProperty, static (DocumentJobViewModel vm) => vm.SelectedItem?.SignupUrl, BindingMode.TwoWay);
        openSignupUrlButton.SetBinding(Button.CommandProperty, static (DocumentJobViewModel vm) => vm.OpenLinkCommand, BindingMode.OneWay);
        urlEntry.SetBinding(Entry.TextProperty, static (DocumentJobViewModel vm) => vm.SelectedItem?.Url, BindingMode.TwoWay);
        hasBuyerCheckBox.SetBinding(CheckBox.IsCheckedProperty, static (DocumentJobViewModel vm) => vm.SelectedItem?.HasBuyer, BindingMode.TwoWay);
        // Both link buttons share OpenLinkCommand, and this method sets no CommandParameter for
        // either.
        openBuyerUrlButton.SetBinding(Button.CommandProperty, static (DocumentJobViewModel vm) => vm.OpenLinkCommand, BindingMode.OneWay);
        buyerUrlEntry.SetBinding(Entry.TextProperty, static (DocumentJobViewModel vm) => vm.SelectedItem?.BuyerUrl, BindingMode.TwoWay);
        // Two-way, so text typed into the log editor is written back to StatusMessage.
        logEditor.SetBinding(Editor.TextProperty, static (DocumentJobViewModel vm) => vm.StatusMessage, BindingMode.TwoWay);
        // One-way: the list reads ActiveItems but never assigns it.
        itemsView.SetBinding(ItemsView.ItemsSourceProperty, static (DocumentJobViewModel vm) => vm.ActiveItems, BindingMode.OneWay);
    }
}
