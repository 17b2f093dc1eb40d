using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// One help topic at a time, picked from <see cref="HelpCatalog"/>. Used by the help window
/// (HelpWindowService calls <see cref="Load"/>) and by the Shell route <c>help?topic=</c>
/// (HelpPage forwards the query value to <see cref="Topic"/>).
/// </summary>
public sealed partial class HelpViewModel : BaseViewModel
{
    [ObservableProperty] private HelpTopic? _selectedTopic;
    [ObservableProperty] private IReadOnlyList<HelpBlock> _blocks = [];

    public HelpViewModel()
    {
        Load(HelpCatalog.ContentsId);
    }

    /// <summary>Every topic, contents first, for the topic picker.</summary>
    public IReadOnlyList<HelpTopic> Topics => HelpCatalog.All;

    /// <summary>Id of the topic on screen.</summary>
    public string TopicId => SelectedTopic?.Id ?? HelpCatalog.ContentsId;

    /// <summary>
    /// Setting it loads that topic; the global refresh sets it to <see cref="TopicId"/> to show the
    /// current topic again.
    /// </summary>
    public string Topic
    {
        get => TopicId;
        set => Load(value);
    }

    /// <summary>The window service closes the help window; without one the route pops.</summary>
    public event Action? CloseRequested;

    /// <summary>Unknown or blank ids show the contents (HelpCatalog.Get).</summary>
    public void Load(string? topicId)
    {
        var topic = HelpCatalog.Get(topicId);
        SelectedTopic = topic;
        // The same topic again raises no change above, so the blocks are set here as well.
        Show(topic);
    }

    partial void OnSelectedTopicChanged(HelpTopic? value)
    {
        if (value is not null)
            Show(value);
    }

    private void Show(HelpTopic topic)
    {
        Title = topic.Title;
        Blocks = topic.Blocks;
        OnPropertyChanged(nameof(TopicId));
        OnPropertyChanged(nameof(Topic));
    }

    [RelayCommand]
    private async Task CloseAsync()
    {
        if (CloseRequested is { } close)
        {
            close();
            return;
        }

        // Opened as the pushed "help" route: closing goes back to the page underneath.
        if (Shell.Current is { } shell)
            await shell.GoToAsync("..");
    }
}
