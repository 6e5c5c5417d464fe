using Avalonia.Controls;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.UI.Services.Trading;

/// <summary>
/// Identifies the kind of trade operation to perform.
/// </summary>
public enum TradeOperation
{
    // Market order operations
    OpenBuy,
    /// <summary>
    /// Members are numbered by position, so inserting one mid-list shifts every later value
    /// wherever a TradeOperation is stored or cast to int.
    /// </summary>
    OpenSell,
    Close,

    PartialClose,
    ModifySLTP,

    //For Modify SL/TP, clear stop loss (set to 0) || clear TP
    ClearStopLoss,
    ClearTakeProfit,
    CreatePendingBuy,
    CreatePendingSell,
    ModifyPending,
    DeletePending,

    //Special Orders
    Inverse,
    Double,
    Hedge,
    CloseByHedge,

    CloseAll,
    ClosePositionsBySymbol,
    DeletePendingBySymbol
}
