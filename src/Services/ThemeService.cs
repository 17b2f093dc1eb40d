/*
 * Keeps the app's light, dark or system theme choice. It reads the stored setting on construction,
 * applies the choice to the current MAUI application and persists any change. Changed fires after
 * an explicit change, and after an OS theme change only while the app follows the system.
 */
using Microsoft.Maui.ApplicationModel;

namespace ProcurementMaui.Services;

public sealed class ThemeService
{
    readonly AppSettings _settings;

    public ThemeService(AppSettings settings)
    {
        _settings = settings;
        Preference = Parse(_settings.ThemePreference);
    }

    public ThemePreference Preference { get; private set; }

    public event Action Changed;

    /// <summary>
    /// Call this after Application.Current exists; with no application, nothing is applied and no
    /// OS theme subscription is made.
    /// </summary>
    public void Initialize()
    {
        Apply(Preference);
        if (Application.Current != null)
            Application.Current.RequestedThemeChanged += OnRequestedThemeChanged;
    }

    public void SetPreference(ThemePreference preference)
    {
        Preference = preference;
        _settings.ThemePreference = ToStorage(preference);
        Apply(preference);
        Changed?.Invoke();
    }

    public void Apply(ThemePreference preference)
    {
        if (Application.Current == null)
            return;

        // System maps to Unspecified, which lets the OS theme show through.
        Application.Current.UserAppTheme = preference switch
        {
            ThemePreference.Light => AppTheme.Light,
            ThemePreference.Dark => AppTheme.Dark,
            _ => AppTheme.Unspecified
        };
    }

    void OnRequestedThemeChanged(object sender, AppThemeChangedEventArgs e)
    {
        if (Preference != ThemePreference.System)
            return;

        Changed?.Invoke();
    }

    /// <summary>
    /// Null reads as "system" and "auto" is accepted as an alias, so "Auto " parses to System and
    /// is stored back as "system"; any unknown text also gives System.
    /// </summary>
    public static ThemePreference Parse(string value) =>
        (value ?? "system").Trim().ToLowerInvariant() switch
        {
            "light" => ThemePreference.Light,
            "dark" => ThemePreference.Dark,
            "auto" => ThemePreference.System,
            _ => ThemePreference.System
        };

    public static string ToStorage(ThemePreference preference) =>
        preference switch
        {
            ThemePreference.Light => "light",
            ThemePreference.Dark => "dark",
            _ => "system"
        };
}

public enum ThemePreference
{
    System,
    Light,
    Dark
}
