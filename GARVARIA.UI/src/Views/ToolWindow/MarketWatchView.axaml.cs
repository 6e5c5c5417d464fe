/*
 * Defines the market watch view with two static tables describing its data columns. The first
 * table sorts 42 column names into five ordered groups. The second maps each of those same 42
 * names to an icon key. A column name from the first table can therefore be looked up in the
 * second without a miss.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Avalonia.Controls;

#endregion

namespace GARVARIA.UI.Views.ToolWindow;

public partial class MarketWatchView : UserControl
{
    /// <summary>
    /// Groups hold 6, 6, 8, 13 and 9 names, in display order. The first group covers quote fields
    /// and the last covers option measures. Any name added here also needs an entry in
    /// ColumnIconMap.
    /// </summary>
    private static readonly string[][] ColumnGroups =
    {
        new[] { "Bid", "Ask", "High", "Low", "Time", "Spread" },
        new[] { "Volume", "Daily Change", "Source", "Tick Size", "Tick Value", "Face Value" },
        new[] { "Accrued Interest", "Initial margin", "Maintenance margin", "Initial Buy margin", "Initial Sell margin", "Lower Limit", "Upper Limit", "Settlement Price" },
        new[] { "Volume High", "Volume Low", "Deals", "Deals Volume", "Turnover", "Open Interest", "Buy Orders", "Buy Volume", "Sell Orders", "Sell Volume", "Open Price", "Close Price", "Average Weighted Price" },
        new[] { "Volatility", "Theoretical Price", "Delta", "Theta", "Gamma", "Vega", "Rho", "Omega", "Sensitivity" }
    };

    /// <summary>
    /// Each key is the column name lowercased with its spaces removed, for example "Initial Buy
    /// margin" becomes "initialbuymargin". Lookup ignores case, so "initial margin" finds the same
    /// entry as "Initial margin".
    /// </summary>
    private static readonly Dictionary<string, string> ColumnIconMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Bid"] = "bid",
        ["Ask"] = "ask",
        ["High"] = "high",
        ["Low"] = "low",
        ["Time"] = "time",
        ["Spread"] = "spread",
        ["Volume"] = "volume",
        ["Daily Change"] = "dailychange",
        ["Source"] = "source",
        ["Tick Size"] = "ticksize",
        ["Tick Value"] = "tickvalue",
        ["Face Value"] = "facevalue",
        ["Accrued Interest"] = "accruedinterest",
        ["Initial margin"] = "initialmargin",
        ["Maintenance margin"] = "maintenancemargin",
        ["Initial Buy margin"] = "initialbuymargin",
        ["Initial Sell margin"] = "initialsellmargin",
        ["Lower Limit"] = "lowerlimit",
        ["Upper Limit"] = "upperlimit",
        ["Settlement Price"] = "settlementprice",
        ["Volume High"] = "volumehigh",
        ["Volume Low"] = "volumelow",
        ["Deals"] = "deals",
        ["Deals Volume"] = "dealsvolume",
        ["Turnover"] = "turnover",
        ["Open Interest"] = "openinterest",
        ["Buy Orders"] = "buyorders",
        ["Buy Volume"] = "buyvolume",
        ["Sell Orders"] = "sellorders",
        ["Sell Volume"] = "sellvolume",
        ["Open Price"] = "openprice",
        ["Close Price"] = "closeprice",
        ["Average Weighted Price"] = "averageweightedprice",
        ["Volatility"] = "volatility",
        ["Theoretical Price"] = "theoreticalprice",
        ["Delta"] = "delta",
        ["Theta"] = "theta",
        ["Gamma"] = "gamma",
        ["Vega"] = "vega",
        ["Rho"] = "rho",
        ["Omega"] = "omega",
        ["Sensitivity"] = "sensitivity"
    };
}
