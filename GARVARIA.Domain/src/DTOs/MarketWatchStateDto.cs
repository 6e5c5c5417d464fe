/*
 * Holds the saved layout and preferences of the market watch panel: floating placement and size,
 * dock proportions, tab and title-bar button order, symbol order, columns and tick-chart toggles.
 * Every member has an initializer, so a fresh instance or a saved state that lacks a field still
 * has a usable value.
 */
using System;
using System.Collections.Generic;

namespace GARVARIA.Domain.DTOs;

public class MarketWatchStateDto
{
    public string Version { get; set; } = "1.0";
    public DateTime LastSaved { get; set; } = DateTime.UtcNow;
    public bool WasFloating { get; set; }
    public double FloatingX { get; set; } = 0;
    public double FloatingY { get; set; } = 0;
    /// <summary>
    /// Dock proportions are fractions of the available space, so 0.20 gives this panel a fifth and
    /// 0.05 gives the left column a twentieth.
    /// </summary>
    public double MarketWatchDockProportion { get; set; } = 0.20;
    public double LeftColumnProportion { get; set; } = 0.05;
    public double NavigatorDockProportion { get; set; } = 0.20;
    public double FloatingWidth { get; set; } = 300;
    public double FloatingHeight { get; set; } = 600;
    public string? SelectedSymbolName { get; set; }
    /// <summary>
    /// "Symbols" is the first entry of BottomTabOrder below, so the default active tab is one that
    /// the tab list contains.
    /// </summary>
    public string ActiveTab { get; set; } = "Symbols";
    // Active top-level floating tool tab. Defaults so states written before this
    // field existed still deserialize cleanly.
    public string ActiveToolTabId { get; set; } = "MarketWatch";
    /// <summary>
    /// The button names here are the same keys as in TitleBarButtonVisibility, so adding a button
    /// means adding it to both.
    /// </summary>
    public List<string> TitleBarButtonOrder { get; set; } = new List<string> { "Search", "Pin", "Close" };
    public Dictionary<string, bool> TitleBarButtonVisibility { get; set; } = new Dictionary<string, bool>
    {
        { "Search", true },
        { "Pin", true },
        { "Close", true }
    };
    public List<string> BottomTabOrder { get; set; } = new List<string> { "Symbols", "Details", "Trading", "Market", "Ticks" };
    /// <summary>
    /// Empty by default, meaning no saved symbol order or column choice yet.
    /// </summary>
    public List<string> SymbolOrder { get; set; } = new List<string>();
    public bool IsSearchVisible { get; set; } = true;
    public List<string> EnabledColumns { get; set; } = new List<string>();
    public bool IsPinned { get; set; } = false;
    public bool TicksShowGrids { get; set; } = true;
    public bool TicksShowAskLine { get; set; } = true;
    public bool ShowGridLines { get; set; } = false;
    public bool TicksShowCrosshairs { get; set; } = false;
    public double TradingLotSize { get; set; } = 0.01;
}
