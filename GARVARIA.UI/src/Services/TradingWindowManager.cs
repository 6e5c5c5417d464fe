using Avalonia.Controls;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.UI.Helpers;

namespace GARVARIA.UI.Services;

/// <summary>
/// Opens the trading and tool windows for the menus, toolbar, Market Watch, charts and the trade
/// panel. Each window is shown next to the main window and follows it (WindowPinningHelper).
/// The windows themselves are made in TradingWindowManager.Orders.cs and .ToolWindows.cs, so the
/// callers build even while a window's own code is not in the build yet (then nothing opens).
/// </summary>
public sealed partial class TradingWindowManager
{
    public static TradingWindowManager Instance { get; } = new();

    private TradingWindowManager()
    {
    }

    // ── Order windows ────────────────────────────────────────────────

    public Window? ShowNewTradeWindow() => ShowNewTradeWindow(null, default, 0, 0);

    /// <summary>
    /// The order window for a symbol (market order), its prices taken from Market Watch when
    /// known, else from <paramref name="bidPrice"/>/<paramref name="askPrice"/>.
    /// </summary>
    public Window? ShowNewTradeWindow(string? symbolName, SymbolId symbolId, double bidPrice, double askPrice)
    {
        Window? window = null;
        CreateOrderWindow(ref window, symbolName ?? string.Empty, symbolId, bidPrice, askPrice, pending: false);
        return Show(window);
    }

    public Window? ShowPendingOrderWindow() => ShowPendingOrderWindow(null, default, 0, 0);

    public Window? ShowPendingOrderWindow(string? symbolName, SymbolId symbolId, double bidPrice, double askPrice)
    {
        Window? window = null;
        CreateOrderWindow(ref window, symbolName ?? string.Empty, symbolId, bidPrice, askPrice, pending: true);
        return Show(window);
    }

    // ── Tool windows ─────────────────────────────────────────────────

    public void ShowUserProfileWindow()
    {
        Window? window = null;
        CreateUserProfileWindow(ref window);
        Show(window);
    }

    public Window? ShowForexCalculatorWindow()
    {
        Window? window = null;
        CreateForexCalculatorWindow(ref window);
        return Show(window);
    }

    public void ShowCalculatorWindow()
    {
        Window? window = null;
        CreateCalculatorWindow(ref window);
        Show(window);
    }

    public void ShowUserSearchWindow()
    {
        Window? window = null;
        CreateUserSearchWindow(ref window);
        Show(window);
    }

    public Window? ShowSoundSettingsWindow()
    {
        Window? window = null;
        CreateSoundSettingsWindow(ref window);
        return Show(window);
    }

    public void ShowTemplateManagerWindow()
    {
        Window? window = null;
        CreateTemplateManagerWindow(ref window);
        Show(window);
    }

    public void ShowTaskManagerWindow()
    {
        Window? window = null;
        CreateTaskManagerWindow(ref window);
        Show(window);
    }

    private static Window? Show(Window? window)
    {
        window?.ShowPinnedToMain();
        return window;
    }

    static partial void CreateOrderWindow(ref Window? window, string symbolName, SymbolId symbolId, double bidPrice, double askPrice, bool pending);
    static partial void CreateUserProfileWindow(ref Window? window);
    static partial void CreateForexCalculatorWindow(ref Window? window);
    static partial void CreateCalculatorWindow(ref Window? window);
    static partial void CreateUserSearchWindow(ref Window? window);
    static partial void CreateSoundSettingsWindow(ref Window? window);
    static partial void CreateTemplateManagerWindow(ref Window? window);
    static partial void CreateTaskManagerWindow(ref Window? window);
}
