/*
 * Finds a symbol's row in the market watch list and reads its live prices. Find tries an exact
 * ordinal name match, then a valid SymbolId, then equal Normalize results, and returns the first
 * hit in list order. GetPrices takes each field from that row only when it is positive and
 * otherwise uses the caller's fallback.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using GARVARIA.UI.ViewModels;
using GARVARIA.Domain.Models;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Services;

public static partial class MarketWatchPriceLookup
{
    /// <summary>
    /// Resolved from App.Services on every access. It is null when there is no provider or no
    /// registered SymbolsViewModel, and Find then returns null.
    /// </summary>
    private static SymbolsViewModel? Vm => App.Services?.GetService<SymbolsViewModel>();

    public static MarketSymbol? Find(string? symbolName, SymbolId symbolId = default)
    {
        var vm = Vm;
        if (vm == null) return null;

        if (!string.IsNullOrEmpty(symbolName))
        {
            foreach (var item in vm.Symbols)
            {
                if (string.Equals(item.Symbol, symbolName, StringComparison.Ordinal))
                    return item;
            }
        }

        if (symbolId.IsValid)
        {
            foreach (var item in vm.Symbols)
            {
                if (item.SymbolId == symbolId)
                    return item;
            }
        }

        if (!string.IsNullOrEmpty(symbolName))
        {
            string normalized = Normalize(symbolName);
            if (normalized.Length > 0)
            {
                foreach (var item in vm.Symbols)
                {
                    if (Normalize(item.Symbol) == normalized)
                        return item;
                }
            }
        }

        return null;
    }

    public static (double Bid, double Ask, int Digits) GetPrices(string? symbolName, SymbolId symbolId = default, double fallbackBid = 0, double fallbackAsk = 0, int fallbackDigits = 5)
    {
        var item = Find(symbolName, symbolId);
        if (item == null)
            return (fallbackBid, fallbackAsk, fallbackDigits);

        // For example, a row with Bid 0, Ask 1.1 and Digits 0 gives (0, 1.1, 5) with the default
        // fallbacks.
        double bid = item.Bid > 0 ? item.Bid : fallbackBid;
        double ask = item.Ask > 0 ? item.Ask : fallbackAsk;
        int digits = item.Digits > 0 ? item.Digits : fallbackDigits;
        return (bid, ask, digits);
    }
}
