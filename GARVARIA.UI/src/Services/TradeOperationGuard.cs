/*
 * Checks trade actions before they are sent and reports how they turned out. The pre-checks
 * (RequireSingle, RequirePendingOrder, RequireBulk, FilterPositions) first confirm that a trading
 * client and a session context exist, then test market status and volume as the flags ask. Each
 * block shows a toast, and most blocks also write a journal entry. FilterPositions splits a list
 * into eligible and skipped positions and builds a summary of what was skipped. After the request,
 * ReportResult or ReportException turns the server outcome or the exception into a toast and, on
 * failure, a journal line. No state is kept between calls; clients and sessions are read from
 * shared singletons each time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Services;

public static class TradeOperationGuard
{
    /// <summary>
    /// Reads the client from the shared service at call time. If it is null, the method returns
    /// false with a "log in again" reason, and the out client stays null.
    /// </summary>
    private static bool TryGetClient(out global::BriveTra.Client.TradeClient.BriveTraClient client, out string reason)
    {
        client = null;
        global::BriveTra.Client.TradeClient.BriveTraClient c = Infrastructure.Services.BriveTraClientService.Instance.Client;
        if (c == null) { reason = "Client not initialized — please log in again before retrying."; return false; }
        client = c; reason = null; return true;
    }

    /// <summary>
    /// Fails only when the session manager singleton is null. Any exception thrown while reading it
    /// becomes a failure reason instead of propagating.
    /// </summary>
    private static bool TryGetAccountContext(out string reason)
    {
        try { if (global::BriveTra.Infrastructure.Session.SessionContextManager.Instance == null) { reason = "Session context is not initialised."; return false; } }
        catch (Exception ex) { reason = $"Account context error: {ex.Message}"; return false; }
        reason = null; return true;
    }

    /// <summary>
    /// Commas are stripped before an invariant-culture parse, so "1,000.5" becomes 1000.5. Empty,
    /// non-numeric and non-positive input fails with a reason the user can read. Callers discard
    /// the parsed value and use only the pass or fail result.
    /// </summary>
    private static bool TryParseVolume(string raw, out double volume, out string reason)
    {
        volume = 0;
        if (string.IsNullOrWhiteSpace(raw)) { reason = "Volume is empty. Enter a valid lot size before submitting."; return false; }
        if (!double.TryParse(raw.Replace(",", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out volume))
        { reason = $"Volume \"{raw}\" is not a valid number."; return false; }
        if (volume <= 0) { reason = $"Volume must be greater than zero (received {volume})."; return false; }
        reason = null; return true;
    }

    /// <summary>
    /// Returns null both when there is no client and when the cache lookup throws.
    /// MarketStatusService.Check then receives null and decides how to treat it.
    /// </summary>
    private static global::BriveTra.Core.Models.Market.Symbols.Symbol GetCachedSymbol(global::BriveTra.Core.Models.ValueObject.SymbolId id)
    { try { return GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(id); } catch { return null; } }

    // ---------- Single ----------
    public static TradeOperationGate RequireSingle(string operation, PositionViewModel position,
        SinglePositionFlags flags = SinglePositionFlags.RequireOpenMarket | SinglePositionFlags.RequireValidVolume)
    {
        // A null position stops here with a toast only and nothing is journaled. The Fail reason
        // is a short tag, not the text the user sees.
        if (position == null) { ToastService.Instance.ShowError("Position is missing — refresh the panel and try again.", operation); return TradeOperationGate.Fail("position null"); }
        // The account context is checked only if a client exists. contextReason always holds the
        // reason from whichever check failed first.
        if (!TryGetClient(out _, out var contextReason) || !TryGetAccountContext(out contextReason))
        { ToastService.Instance.ShowError(contextReason, operation); Journal.Add(JournalSource.System, $"⛔ {operation} blocked: {contextReason}"); return TradeOperationGate.Fail(contextReason); }
        // By default both checks run. The market check runs first, so a position on a closed
        // market is reported as closed even if its volume is also bad.
        if (flags.HasFlag(SinglePositionFlags.RequireOpenMarket))
        {
            var st = MarketStatusService.Check(GetCachedSymbol(position.SymbolId), null);
            // When st.Reason is null, the toast falls back to "outside trading session", while the
            // journal entry shows the reason as empty.
            if (st.IsClosed) { var reason = $"Market is closed for {position.Symbol}: {st.Reason ?? "outside trading session"}."; ToastService.Instance.ShowError(reason, operation); Journal.Add(JournalSource.System, $"⛔ {operation} blocked for #{position.Ticket} ({position.Symbol}): {st.Reason}"); return TradeOperationGate.Fail(reason); }
        }
        // The toast appends the symbol and ticket, but the returned Fail reason is the bare volume
        // message.
        if (flags.HasFlag(SinglePositionFlags.RequireValidVolume) && !TryParseVolume(position.Volume, out _, out var volumeReason))
        { ToastService.Instance.ShowError($"{volumeReason} ({position.Symbol} #{position.Ticket})", operation); Journal.Add(JournalSource.System, $"⛔ {operation} blocked for #{position.Ticket}: {volumeReason}"); return TradeOperationGate.Fail(volumeReason); }
        return TradeOperationGate.Pass();
    }

    /// <summary>
    /// Runs the same client and session checks as RequireSingle, with no market or volume checks.
    /// </summary>
    public static TradeOperationGate RequirePendingOrder(string operation, PendingOrderViewModel order)
    {
        if (order == null) { ToastService.Instance.ShowError("Pending order is missing — refresh the panel and try again.", operation); return TradeOperationGate.Fail("order null"); }
        if (!TryGetClient(out _, out var contextReason) || !TryGetAccountContext(out contextReason))
        { ToastService.Instance.ShowError(contextReason, operation); Journal.Add(JournalSource.System, $"⛔ {operation} blocked: {contextReason}"); return TradeOperationGate.Fail(contextReason); }
        return TradeOperationGate.Pass();
    }

    // ---------- Bulk ----------
    public static TradeOperationGate RequireBulk<T>(string operation, ICollection<T> items, string emptyKind)
    {
        // The client and session are checked before emptiness. A logged-out user with an empty
        // list therefore sees the session error, not the "nothing to act on" warning.
        if (!TryGetClient(out _, out var contextReason) || !TryGetAccountContext(out contextReason))
        { ToastService.Instance.ShowBulkError(operation, contextReason); Journal.Add(JournalSource.System, $"⛔ {operation} blocked (Bulk): {contextReason}"); return TradeOperationGate.Fail(contextReason); }
        // An empty or null list shows a warning rather than an error, but it still returns Fail so
        // the caller skips the operation.
        if (items == null || items.Count == 0)
        { var reason = $"There are no {emptyKind} to act on — operation skipped."; ToastService.Instance.ShowBulkWarning(operation, reason); Journal.Add(JournalSource.System, $"ℹ\uFE0F {operation} skipped (Bulk): no {emptyKind}"); return TradeOperationGate.Fail(reason); }
        return TradeOperationGate.Pass();
    }

    public static BulkPositionFilter FilterPositions(string operation, IEnumerable<PositionViewModel> source, string emptyKind,
        SinglePositionFlags flags = SinglePositionFlags.RequireOpenMarket | SinglePositionFlags.RequireValidVolume)
    {
        // The source is enumerated exactly once. A null source becomes an empty list, which
        // RequireBulk then rejects.
        var all = source?.ToList() ?? new List<PositionViewModel>();
        var noItems = RequireBulk(operation, all, emptyKind);
        // The reason from RequireBulk is passed through, and both arrays are empty.
        if (!noItems.Allowed) return new BulkPositionFilter(false, Array.Empty<PositionViewModel>(), Array.Empty<(PositionViewModel, string)>(), noItems.Reason);

        var eligible = new List<PositionViewModel>(all.Count);
        var skipped = new List<(PositionViewModel Item, string Reason)>();
        foreach (var pos in all)
        {
            // Each position collects at most one reason, from the first check that fails.
            string reason = null;
            if (flags.HasFlag(SinglePositionFlags.RequireOpenMarket))
            {
                var st = MarketStatusService.Check(GetCachedSymbol(pos.SymbolId), null);
                // The summary below matches the "market closed" wording, so rewording this text
                // changes which summary is chosen.
                if (st.IsClosed) reason = $"{pos.Symbol}: market closed ({st.Reason ?? "outside session"})";
            }
            // Volume is tested only for positions whose market check passed.
            if (reason == null && flags.HasFlag(SinglePositionFlags.RequireValidVolume) && !TryParseVolume(pos.Volume, out _, out var volumeReason))
                reason = $"{pos.Symbol} #{pos.Ticket}: {volumeReason}";

            if (reason != null) skipped.Add((pos, reason)); else eligible.Add(pos);
        }

        // The summary is picked from the text of the reasons. If every reason says "market
        // closed", the closed-market message is used. Otherwise, if every reason contains
        // "Volume", as all volume reasons do, the invalid-volume message is used. Failing both,
        // the first three reasons are listed; for example, five mixed reasons list three followed
        // by "; +2 more".
        if (eligible.Count == 0)
        {
            var msg = skipped.All(s => s.Reason.Contains("market closed", StringComparison.OrdinalIgnoreCase))
                ? $"All {all.Count} {emptyKind} are on closed markets — nothing to act on."
                : skipped.All(s => s.Reason.Contains("Volume", StringComparison.OrdinalIgnoreCase))
                    ? $"All {all.Count} {emptyKind} have invalid volume — fix the rows and retry."
                    : $"None of the {all.Count} {emptyKind} are eligible: " +
                      string.Join("; ", skipped.Take(3).Select(s => s.Reason)) +
                      (skipped.Count > 3 ? $"; +{skipped.Count - 3} more" : string.Empty);
            ToastService.Instance.ShowBulkError(operation, msg);
            Journal.Add(JournalSource.System, $"⛔ {operation} (Bulk) — {msg}");
            // The skipped list is still returned so the caller can show per-row details, even
            // though nothing may proceed.
            return new BulkPositionFilter(false, Array.Empty<PositionViewModel>(), skipped.ToArray(), msg);
        }

        // On partial success a warning such as "Acting on 3/5 …" is shown, and the operation
        // continues with the eligible positions only.
        if (skipped.Count > 0)
        {
            var preview = string.Join("; ", skipped.Take(3).Select(s => s.Reason));
            if (skipped.Count > 3) preview += $"; +{skipped.Count - 3} more";
            ToastService.Instance.ShowBulkWarning(operation, $"Acting on {eligible.Count}/{all.Count} {emptyKind}. Skipped: {preview}");
            Journal.Add(JournalSource.System, $"⚠\uFE0F {operation} (Bulk) — eligible {eligible.Count}/{all.Count}; skipped: {preview}");
        }
        // Success carries a null reason.
        return new BulkPositionFilter(true, eligible.ToArray(), skipped.ToArray(), null);
    }

    // ---------- Result toasts ----------
    public static bool ReportResult(string operation, bool isBulk, bool success, string serverMessage, string localContext = null)
    {
        // A non-blank localContext replaces the default success text. Success writes no journal
        // entry and always returns true.
        if (success)
        {
            var ok = string.IsNullOrWhiteSpace(localContext) ? $"{operation} completed successfully." : $"{operation}: {localContext}";
            if (isBulk) ToastService.Instance.ShowBulkSuccess(operation, ok); else ToastService.Instance.ShowSuccess(ok, operation);
            return true;
        }
        // The message is chosen in this order: the server's message, then the local context, then
        // a generic hint listing likely causes.
        var msg = !string.IsNullOrWhiteSpace(serverMessage) ? serverMessage
            : !string.IsNullOrWhiteSpace(localContext) ? localContext
            : $"{operation}: server rejected the request without providing a reason. Check connection, account permissions, and that the symbol's market is open before retrying.";
        if (isBulk) ToastService.Instance.ShowBulkError(operation, msg); else ToastService.Instance.ShowError(msg, operation);
        Journal.Add(JournalSource.System, $"⛔ {operation} {(isBulk ? "(Bulk) " : string.Empty)}rejected: {msg}");
        return false;
    }

    public static void ReportException(string operation, bool isBulk, Exception ex)
    {
        // The TaskCanceledException arm must stay above OperationCanceledException because it
        // derives from it; otherwise the timeout text would never be chosen.
        string msg = ex switch
        {
            TaskCanceledException => "Request timed out — server did not respond in time. The trade was NOT submitted; check your connection and retry.",
            OperationCanceledException => "Operation was cancelled before the server confirmed it. The trade was NOT submitted — please retry.",
            global::BriveTra.Core.Exceptions.ValidationException ve => $"Validation failed: {ve.Message}",
            HttpRequestException he => $"Network error while contacting the trading server: {he.Message}",
            _ => $"{ex.GetType().Name} during {operation}: {ex.Message}"
        };
        // The single or bulk toast is picked the same way as in ReportResult. The journal entry is
        // marked with ❌ to set exceptions apart from rejections.
        if (isBulk) ToastService.Instance.ShowBulkError(operation, msg); else ToastService.Instance.ShowError(msg, operation);
        Journal.Add(JournalSource.System, $"❌ {operation} {(isBulk ? "(Bulk) " : string.Empty)}exception: {msg}");
    }
}
