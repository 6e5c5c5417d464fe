using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// One row of the symbol specification table: a name/value pair with an icon, or a symbol,
/// section or column header; Col2-Col4 hold the extra columns of session and margin rows.
/// </summary>
public partial class SpecRow : ObservableObject
{
    public SpecRow(string name, string value, SpecIconKind icon, string section)
    {
        Name = name;
        Value = value;
        Icon = icon;
        Section = section;
    }

    public string Name { get; }
    public string Value { get; }
    public SpecIconKind Icon { get; }
    public string Section { get; }

    public bool IsSymbolHeader { get; init; }
    public bool IsSectionHeader { get; init; }
    public bool IsColumnHeader { get; init; }
    public bool IsAlternate { get; set; }

    public string Col2 { get; init; } = string.Empty;
    public string Col3 { get; init; } = string.Empty;
    public string Col4 { get; init; } = string.Empty;

    [ObservableProperty]
    private bool _isSelected;
}
