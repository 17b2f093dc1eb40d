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
    public sealed record FileSaverResult(string? FilePath, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null;
    }

    public interface IFileSaver
    {
        Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default);
    }

    // No save dialog exists off a desktop shell, so the file goes to a "Saved" folder under the
    // app's data directory and the result carries its path.
    public sealed class FileSaver : IFileSaver
    {
        public static IFileSaver Default { get; } = new FileSaver();

        public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
        {
            try
            {
                var dir = Path.Combine(FileSystem.Current.AppDataDirectory, "Saved");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, Path.GetFileName(fileName));
                await using var file = File.Create(path);
                await stream.CopyToAsync(file, cancellationToken);
                return new FileSaverResult(path, null);
            }
            catch (Exception ex)
            {
                return new FileSaverResult(null, ex);
            }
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
    // Runs Command when the named event of the attached element fires.
    public sealed class EventToCommandBehavior : Behavior<VisualElement>
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));

        public string EventName { get; set; } = "";

        public ICommand? Command
        {
            get => (ICommand?)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object? CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        EventInfo? _event;
        Delegate? _handler;

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            // Follow the element's context so a binding on Command resolves like the element's own.
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnBindingContextChanged;
            _event = bindable.GetType().GetEvent(EventName)
                ?? throw new ArgumentException($"No event '{EventName}' on {bindable.GetType().Name}.");
            var method = typeof(EventToCommandBehavior).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance)!;
            _handler = method.CreateDelegate(_event.EventHandlerType!, this);
            _event.AddEventHandler(bindable, _handler);
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            bindable.BindingContextChanged -= OnBindingContextChanged;
            if (_event is not null && _handler is not null)
                _event.RemoveEventHandler(bindable, _handler);
            base.OnDetachingFrom(bindable);
        }

        void OnBindingContextChanged(object? sender, EventArgs e) => BindingContext = ((BindableObject)sender!).BindingContext;

        void OnEvent(object? sender, EventArgs e)
        {
            if (Command?.CanExecute(CommandParameter) == true)
                Command.Execute(CommandParameter);
        }
    }
}
