/*
 * Wraps persisted app preferences behind typed properties that normalise values on write. Blank
 * input falls back to defaults: the base URL, "system" theme, "small" font size, or an empty
 * proposals path. EffectiveProposalsRootPath prefers the user's proposals path and otherwise asks
 * ZallavoRepoLocator. The detected paths are recomputed on each read, not stored.
 */
namespace ProcurementMaui.Services;

public sealed class AppSettings
{
    private const string BaseUrlKey = "api_base_url";
    private const string ThemeKey = "theme_preference";
    private const string FontSizeKey = "font_size_preference";
    private const string ProposalsRootKey = "proposals_root_path";
    private const string DefaultBaseUrl = "https://tenders.example";

    public string ApiBaseUrl
    {
        get => Preferences.Default.Get(BaseUrlKey, DefaultBaseUrl);
        set => Preferences.Default.Set(
            BaseUrlKey,
            string.IsNullOrWhiteSpace(value) ? DefaultBaseUrl : value.Trim().TrimEnd('/'));
    }

    public string ThemePreference
    {
        get => Preferences.Default.Get(ThemeKey, "system");
        // Stored lower-cased, so reads compare against lower-case values such as "system".
        set => Preferences.Default.Set(ThemeKey, string.IsNullOrWhiteSpace(value) ? "system" : value.Trim().ToLowerInvariant());
    }

    public string FontSizePreference
    {
        get => Preferences.Default.Get(FontSizeKey, "small");
        set => Preferences.Default.Set(FontSizeKey, string.IsNullOrWhiteSpace(value) ? "small" : value.Trim().ToLowerInvariant());
    }

    public string ProposalsRootPath
    {
        get => Preferences.Default.Get(ProposalsRootKey, "");
        // Null is stored as an empty string, which EffectiveProposalsRootPath treats as unset.
        set => Preferences.Default.Set(ProposalsRootKey, value?.Trim() ?? "");
    }

    public string EffectiveProposalsRootPath
    {
        get
        {
            var custom = ProposalsRootPath;
            if (!string.IsNullOrWhiteSpace(custom))
                return custom;

            // Used whenever the stored path is empty or whitespace.
            return ZallavoRepoLocator.DefaultKonioRoot();
        }
    }

    public string DetectedZallavoDocsRoot => ZallavoRepoLocator.FindDocsRoot();
    public string DetectedProposalsArchive => ZallavoRepoLocator.FindProposalsArchive();
}
