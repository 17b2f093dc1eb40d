// Stand-in for CommunityToolkit.Maui (not served by the NuGet copy here): only the members the
// program calls, written from its call sites.
using System.Globalization;
using System.Reflection;
using System.Windows.Input;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        // The real toolkit registers its platform services here; the members below need none.
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Storage
{
    // No save dialog exists off a desktop shell, so the file goes to a "Saved" folder under the
    // app's data directory. A failure comes back in the result, which the caller checks.
    public sealed class FileSaver
    {
        public static FileSaver Default { get; } = new();

        public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken)
        {
            try
            {
                var dir = Path.Combine(FileSystem.Current.AppDataDirectory, "Saved");
                Directory.CreateDirectory(dir);
                await using var file = File.Create(Path.Combine(dir, Path.GetFileName(fileName)));
                await stream.CopyToAsync(file, cancellationToken);
                return new(null);
            }
            catch (Exception ex)
            {
                return new(ex);
            }
        }
    }

    // What a save came to: no exception, or the failure.
    public sealed record FileSaverResult(Exception? Exception)
    {
        public void EnsureSuccess()
        {
            if (Exception is not null) throw Exception;
        }
    }
}

namespace CommunityToolkit.Maui.Converters
{
    public sealed class IsStringNotNullOrEmptyConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => !string.IsNullOrEmpty(value as string);

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}

namespace CommunityToolkit.Maui.Behaviors
{
    // Runs Command when the named event of the attached element fires. The caller binds Command
    // with an explicit source, so the behavior keeps no BindingContext of its own.
    public sealed class EventToCommandBehavior : Behavior<VisualElement>
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        public string EventName { get; set; } = "";

        public ICommand? Command => (ICommand?)GetValue(CommandProperty);

        // The program never removes the behavior, so it only attaches.
        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            var @event = bindable.GetType().GetEvent(EventName)
                ?? throw new ArgumentException($"No event '{EventName}' on {bindable.GetType().Name}.");
            var method = typeof(EventToCommandBehavior).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance)!;
            @event.AddEventHandler(bindable, method.CreateDelegate(@event.EventHandlerType!, this));
        }

        void OnEvent(object? sender, EventArgs e)
        {
            if (Command?.CanExecute(null) == true)
                Command.Execute(null);
        }
    }
}
