namespace ProcurementMaui.ViewModels;

/// <summary>
/// One picker choice: Id is what the server filters on, Name is what the picker shows. A record, so
/// a rebuilt list still matches the picker's current selection by value.
/// </summary>
public sealed record NamedOption(string Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// One entry of a source picker. The first entry of a filled picker is "All sources" with Id "",
/// which the list screens send as "no source filter".
/// </summary>
public sealed record SourcePickerItem(string Id, string Name)
{
    public override string ToString() => Name;
}
