/*
 * Tells whether a market symbol matches the window's stored _symbolId.
 */
using Avalonia.Controls;
using GARVARIA.Domain.Models;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class NewTradeWindow : Window
{
    private bool IsSelectedSymbol(MarketSymbol symbol)
    {
        // Only SymbolId is compared, so other symbol fields never affect the match.
        return symbol.SymbolId == _symbolId;
    }
}
