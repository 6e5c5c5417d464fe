/*
 * Names the events that can play a sound, numbered implicitly from Login = 0, so inserting a
 * member shifts every later number.
 */
using Avalonia;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Services;

public enum SoundType
{
    Login,
    Logout,
    Reconnect,
    PositionOpen,
    PositionClose,
    OrderPlaced,
    OrderExecuted,
    OrderCancelled,
    StopLoss,
    TakeProfit,
    Error,
    Warning,
    Success,
    Notification,
    OrderDelete,
    OrderModify,
    LoginFailed,
    Alert,
    InternetDisconnected,
    InternetReconnected,
    MarketClosed,
    TradeRejected,
}
