using ProcurementMaui.Models;

namespace ProcurementMaui.Views.Bid;

public partial class BidWorkspacePage : ContentPage
{
  // Vorlage für einen Boilerplate-Baustein: Titel, Kategorie und Text sind
  // editierbar, die Schaltfläche bekommt den ganzen Baustein als Parameter.
  private static DataTemplate CreateBoilerplateTemplate() => new(() =>
  {
    var title = new Entry();
    // Entry text binds two-way by default, so typing writes straight back into the bound DTO.
    title.SetBinding(Entry.TextProperty, static (BoilerplateDto b) => b.Title);

    var category = new Entry();
    category.SetBinding(Entry.TextProperty, static (BoilerplateDto b) => b.Category);

    // Grows the editor as text changes, so long bodies show without an inner scroll.
    var body = new Editor { AutoSize = EditorAutoSizeOption.TextChanges };
    body.SetBinding(Editor.TextProperty, static (BoilerplateDto b) => b.Body);

    var action = new Button { Text = "Save snippet" };
    // Binding to the item itself hands the whole DTO as the parameter, so edits made in the fields
    // above arrive with it; SaveBoilerplateCommand then replaces the saved snippet.
    action.SetBinding(Button.CommandParameterProperty, static (BoilerplateDto b) => b);
    action.SetBinding(Button.CommandProperty, ViewModelBinding(nameof(ProcurementMaui.ViewModels.BidWorkspaceViewModel.SaveBoilerplateCommand)));

    return new VerticalStackLayout
    {
      Children = { title, category, body, action }
    };
  });
}
