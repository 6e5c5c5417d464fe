using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>One symbol row of the Symbols dialog; IsShown says whether Market Watch lists it.</summary>
public partial class SymbolListItem : ObservableObject
{
    public SymbolListItem(Symbol symbol, bool isShown)
    {
        Symbol = symbol;
        _isShown = isShown;
    }

    public Symbol Symbol { get; }
    public SymbolId SymbolId => Symbol.Id;
    public string Name => Symbol.Name;
    public string Description => Symbol.Description ?? string.Empty;

    [ObservableProperty]
    private bool _isShown;
}

/// <summary>A node of the Symbols dialog's category tree: all symbols, or one symbol group.</summary>
public class SymbolCategoryItem
{
    public SymbolCategoryItem(string name, ulong? groupId)
    {
        Name = name;
        GroupId = groupId;
    }

    public string Name { get; }

    /// <summary>The group whose symbols the node lists; null for the root, which lists every symbol.</summary>
    public ulong? GroupId { get; }

    public System.Collections.ObjectModel.ObservableCollection<SymbolCategoryItem> Children { get; } = new();
}
