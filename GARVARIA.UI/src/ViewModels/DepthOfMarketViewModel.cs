using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Domain.Models;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// Depth of Market for one symbol: the Market Watch row (live bid/ask, spread, day's high/low).
/// The broker's feed carries the top of the book only, so that is the depth shown.
/// </summary>
public partial class DepthOfMarketViewModel : ObservableObject
{
    [ObservableProperty] private MarketSymbol? _symbol;

    public string Title => Symbol == null ? "Depth of Market" : $"Depth of Market - {Symbol.Symbol}";

    public void Initialize(MarketSymbol symbol)
    {
        Symbol = symbol;
        OnPropertyChanged(nameof(Title));
    }
}
