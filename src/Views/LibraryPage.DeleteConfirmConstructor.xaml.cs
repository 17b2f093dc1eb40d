/*
 * Wires the library page to its view model, supplying the delete-confirmation dialog and starting
 * the first load.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using ProcurementMaui.Models;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;
using System.Net.Http.Json;

namespace ProcurementMaui.Views;

/// <summary>
/// The Past Proposals library page: library actions, a filter bar and the proposal list.
/// </summary>
public partial class LibraryPage : ContentPage
{
    public LibraryPage(LibraryViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        // The view model awaits this delegate with a context carrying LibraryId and ClickUpId; the
        // two-button alert's result is true only when Delete is tapped.
        viewModel.ConfirmDeleteAsync = ctx => DisplayAlertAsync(
            "Delete this past proposal?",
            $"Library row #{ctx.LibraryId}, tagged {ctx.ClickUpId}. It will be removed from the library and from this app's other device(s) on their next successful sync. The submitted PDF, ClickUp, SharePoint, or anything else is not affected.",
            "Delete", "Cancel");
        // Runs last, so loading starts with the binding context and delete callback already in
        // place.
        viewModel.LoadCommand.Execute(null);
    }
}
