using System.Windows.Input;

namespace ProcurementMaui.Helpers;

/// <summary>
/// Declarative menu description. Pure data, no platform references: each
/// native host maps these records onto its own menu objects.
/// </summary>
public sealed record MenuSpec(string MarkedTitle, IReadOnlyList<MenuEntrySpec> Entries)
{
    /// <summary>Title without the &amp; mnemonic marker.</summary>
    public string Text { get; } = MenuMnemonic.Parse(MarkedTitle).Text;

    /// <summary>The mnemonic character, for hosts with their own mnemonic syntax.</summary>
    public string AccessKey { get; } = MenuMnemonic.Parse(MarkedTitle).AccessKey;
}

/// <summary>
/// Closed set of entry kinds: command, submenu and separator. Hosts switch on the concrete type.
/// </summary>
public abstract record MenuEntrySpec;

/// <summary>A leaf item. AccessKey and the accelerator may be null/empty for items
/// that carry none.</summary>
public sealed record MenuCommandSpec(
    string Text,
    string AccessKey,
    ICommand Command,
    string AcceleratorKey,
    KeyboardAcceleratorModifiers Modifiers,
    bool IsChecked = false)
    : MenuEntrySpec;

public sealed record MenuSubmenuSpec(string MarkedTitle, IReadOnlyList<MenuEntrySpec> Entries)
    : MenuEntrySpec
{
    /// <summary>
    /// Parsed again on each read, whereas MenuSpec parses once at construction.
    /// </summary>
    public string Text => MenuMnemonic.Parse(MarkedTitle).Text;

    public string AccessKey => MenuMnemonic.Parse(MarkedTitle).AccessKey;
}

public sealed record MenuSeparatorSpec : MenuEntrySpec
{
    /// <summary>
    /// Records compare by value, so any new separator also equals this shared instance.
    /// </summary>
    public static MenuSeparatorSpec Instance { get; } = new();
}
