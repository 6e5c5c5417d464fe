/*
 * Decides whether a trade request must be stopped before it reaches the server, and tells the user
 * why. IsBlockedAsync runs its checks in a fixed order and stops at the first one that fails,
 * returning true: symbol listed in the server's symbol cache, trading allowed for the account, a
 * positive bid and ask, then the trading schedule. The schedule check goes to the Symbol overload
 * of IsClosedAsync, which asks MarketStatusService. Each block plays a sound, writes a journal
 * line, shows a toast and, when asked, awaits an error dialog.
 */
using System;
using System.Threading.Tasks;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.MessageWindow;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Services;

public static class MarketClosedGuard
{
    private const string DefaultTitle = "Market Is Close";
    private const string FallbackMsg = "Market Is Close";
    private const string NoQuoteTitle = "No Live Price";
    private const string NoQuoteMsg = "No live quote for this symbol";

    /// <summary>
    /// Returns true when the request must not be sent. showDialog defaults to false here but true
    /// in IsClosedAsync, and this method passes it through. A bid or ask of zero or less means the
    /// caller has no price for that side.
    /// </summary>
    public static async Task<bool> IsBlockedAsync(SymbolId symbolId, double bid, double ask, string? operationLabel = null, bool showDialog = false, string? symbolNameHint = null)
    {
        // Any exception that escapes the checks makes the method return false, so the request is
        // not blocked.
        try
        {
            var client = BriveTraClientService.Instance.Client;
            Symbol? symbol = client?.MarketData.GetCachedSymbol(symbolId);
            // name prefers the caller's hint, then the cached symbol's name, then the literal
            // "symbol". It is used for the cache lookup by name and in every message.
            string name = symbolNameHint ?? symbol?.Name ?? "symbol";
            string label = string.IsNullOrWhiteSpace(operationLabel) ? "Trade request" : operationLabel!;
            try
            {
                var scs = App.Services?.GetService(typeof(SymbolCacheService)) as SymbolCacheService;
                // If SymbolCacheService cannot be resolved or holds no entries, the availability
                // check is skipped. An exception inside it is swallowed, so the later checks still
                // run.
                if (scs is not null && scs.Count > 0)
                {
                    // With a valid id, a match on either the id or the name is enough. With an
                    // invalid id, only the name is tried.
                    bool cached = symbolId.IsValid
                        ? (scs.IsSymbolAvailable(symbolId) || scs.IsSymbolAvailable(name))
                        : scs.IsSymbolAvailable(name);
                    if (!cached)
                    {
                        // Each notification has its own try/catch, so a failing sound, journal or
                        // toast cannot stop the later ones or the return of true.
                        try { SoundService.Instance.PlaySound(SoundType.TradeRejected); }
                        catch { }
                        try { Journal.Add(JournalSource.Trade, $"⛔ {label} blocked ({name}): symbol is not available on this server"); }
                        catch { }
                        try { ToastService.Instance.ShowError($"{name} is not available on this server. This symbol belongs to a different broker — request not sent.", $"{label} blocked — Symbol Unavailable"); }
                        catch { }
                        if (showDialog)
                        {
                            try { await UltraErrorWindow.ShowAsync($"{name} is not available on this server.", "Symbol Unavailable"); }
                            catch { }
                        }
                        return true;
                    }
                }
            }
            catch { }
            if (!AuthenticationService.Instance.IsTradingAllowed)
            {
                try { SoundService.Instance.PlaySound(SoundType.Error); }
                catch { }
                try { Journal.Add(JournalSource.Trade, $"⚠️ {label} blocked ({name}): Trading is not allowed for this account"); }
                catch { }
                try { ToastService.Instance.ShowError($"Trading is not allowed for this account ({name}).", $"{label} blocked — Trade Disabled"); }
                catch { }
                if (showDialog)
                {
                    try { await UltraErrorWindow.ShowAsync($"Trading is not allowed for this account.\nSymbol: {name}", "Trade Disabled"); }
                    catch { }
                }
                return true;
            }
            // A positive caller price wins; otherwise the cached symbol's quote is used, and a
            // missing symbol gives 0. For example, bid 0 with a cached Bid of 1.2345 gives 1.2345,
            // while bid 0 with no cached symbol gives 0 and blocks.
            double effBid = bid > 0 ? bid : (symbol?.Bid ?? 0d);
            double effAsk = ask > 0 ? ask : (symbol?.Ask ?? 0d);
            if (effBid <= 0 || effAsk <= 0)
            {
                try { SoundService.Instance.PlaySound(SoundType.MarketClosed); }
                catch { }
                try { Journal.Add(JournalSource.Trade, $"⚠️ {label} blocked ({name}): {NoQuoteMsg}"); }
                catch { }
                try { ToastService.Instance.ShowError($"{NoQuoteMsg} ({name}). Bid={effBid}, Ask={effAsk}. The feed is not pushing prices for this symbol — request not sent.", $"{label} blocked — No Live Price"); }
                catch { }
                if (showDialog)
                {
                    try { await UltraErrorWindow.ShowAsync($"{NoQuoteMsg}\nSymbol: {name}", NoQuoteTitle); }
                    catch { }
                }
                return true;
            }
            return await IsClosedAsync(symbol, label, showDialog, name);
        }
        catch { return false; }
    }

    /// <summary>
    /// A missing client leaves symbol null. MarketStatusService.Check reports a null symbol as
    /// open, so the result is then false.
    /// </summary>
    public static async Task<bool> IsClosedAsync(SymbolId symbolId, string? operationLabel = null, bool showDialog = true, string? symbolNameHint = null)
    {
        try
        {
            var client = BriveTraClientService.Instance.Client;
            Symbol? symbol = client?.MarketData.GetCachedSymbol(symbolId);
            return await IsClosedAsync(symbol, operationLabel, showDialog, symbolNameHint ?? symbol?.Name);
        }
        catch { return false; }
    }

    public static async Task<bool> IsClosedAsync(Symbol? symbol, string? operationLabel = null, bool showDialog = true, string? symbolNameHint = null)
    {
        try
        {
            var status = MarketStatusService.Check(symbol);
            if (status.IsOpen) return false;
            // A blank reason is replaced with FallbackMsg, so the messages never show an empty
            // reason.
            string reason = string.IsNullOrWhiteSpace(status.Reason) ? FallbackMsg : status.Reason!;
            string name = symbolNameHint ?? symbol?.Name ?? "symbol";
            string label = string.IsNullOrWhiteSpace(operationLabel) ? "Trade request" : operationLabel!;
            try { SoundService.Instance.PlaySound(SoundType.MarketClosed); }
            catch { }
            try { Journal.Add(JournalSource.Trade, $"⚠️ {label} blocked ({name}): {reason}"); }
            catch { }
            try { ToastService.Instance.ShowError($"{name}: {reason}", $"{label} blocked — Market closed"); }
            catch { }
            if (showDialog)
            {
                try { await UltraErrorWindow.ShowAsync($"{reason}\nSymbol: {name}", DefaultTitle); }
                catch { }
            }
            return true;
        }
        catch { return false; }
    }
}
