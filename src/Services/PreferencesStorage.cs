/*
 * Thin helpers over the platform Preferences store that treat an absent key differently from an
 * empty value. Hydrate copies a possibly empty value in by removing the key rather than storing
 * "".
 */
namespace ProcurementMaui.Services;

internal static class PreferencesStorage
{
    public static string? Get(string key)
    {
        // Returns null for a missing key, so callers can tell it apart from a stored empty string.
        if (!Preferences.Default.ContainsKey(key))
            return null;
        return Preferences.Default.Get(key, "");
    }

    public static void Set(string key, string value)
        => Preferences.Default.Set(key, value);

    public static void Remove(string key)
    {
        if (Preferences.Default.ContainsKey(key))
            Preferences.Default.Remove(key);
    }

    public static void Hydrate(string key, string? value)
    {
        // Whitespace-only values are not empty, so they are stored as given.
        if (string.IsNullOrEmpty(value))
        {
            Remove(key);
            return;
        }

        Set(key, value);
    }
}
