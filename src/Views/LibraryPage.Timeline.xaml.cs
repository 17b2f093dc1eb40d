using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using System.Text.Json;
using Microsoft.Maui.Graphics;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.Views;

public partial class LibraryPage : ContentPage
{
    // Two-way binding of a past proposal note's body text.
    private static BindingBase CreateNoteBodyBinding() =>
        Binding.Create(static (PastProposalNoteDto note) => note.Body, BindingMode.TwoWay);

    // Timeline rows: a note carries only its body.
    private static DataTemplate CreateTimelineTemplate() => new(() =>
    {
        var body = new Label { LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(0, 2) };
        body.SetBinding(Label.TextProperty, CreateNoteBodyBinding());
        return body;
    });
}
