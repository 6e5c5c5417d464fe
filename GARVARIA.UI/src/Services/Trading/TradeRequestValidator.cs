/*
 * Decides whether a trade operation may be sent and, when it may not, tells the user why. Validate
 * returns a verdict from TradabilityGuard: opening operations are checked against volume and side,
 * all others against the close rules, and a refusal gets a title and a localized message.
 * EnsureAllowedAsync first runs account-wide checks in order: offline state, account trading
 * permission, then non-positive equity for opening operations. Only after those does it call
 * Validate. The first check that blocks plays a sound, posts an error toast, writes a journal
 * entry in most branches, and returns false.
 */
using System;
using System.Threading.Tasks;
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Trading.Symbols;
using Avalonia.Threading;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.Services.Trading
{
    public sealed class TradeRequestValidator : ITradeRequestValidator
    {
        /// <summary>
        /// The shared instance uses SymbolRepository.Instance; the public constructor accepts any
        /// other repository.
        /// </summary>
        private static readonly System.Lazy<TradeRequestValidator> _instance =
            new(() => new TradeRequestValidator(SymbolRepository.Instance));

        private readonly ISymbolRepository _symbols;

        public TradeRequestValidator(ISymbolRepository symbols)
        {
            _symbols = symbols ?? throw new ArgumentNullException(nameof(symbols));
        }

        public static TradeRequestValidator Instance => _instance.Value;

        public TradeValidationResult Validate(SymbolId symbolId, TradeOperation operation, double volume = 0, DateTime? utcNow = null)
        {
            SymbolTradabilityResult tradeResult;
            if (IsOpeningOperation(operation))
            {
                // A volume of zero or less, which is the default, is checked as 1, so callers that
                // give no size still get the remaining open checks.
                double checkVolume = volume > 0 ? volume : 1;
                tradeResult = TradabilityGuard.CheckOpen(_symbols, symbolId, checkVolume, ToSide(operation));
            }
            else
            {
                // utcNow is passed through as given, null included; EnsureAllowedAsync never
                // supplies it.
                tradeResult = TradabilityGuard.CheckClose(_symbols, symbolId, utcNow);
            }

            if (tradeResult.IsAllowed)
                return TradeValidationResult.Allow();

            string op = LabelFor(operation);
            // Describe's English text becomes the fallback when no translation exists.
            var (enMsg, _) = TradabilityGuard.Describe(tradeResult.Reason, op);
            string title = TitleFor(tradeResult.Reason);
            string message = LocalizeMessage(tradeResult.Reason, op, enMsg);
            return new TradeValidationResult(false, tradeResult.Reason, title, message);
        }

        public async Task<bool> EnsureAllowedAsync(
            SymbolId symbolId,
            TradeOperation operation,
            double volume = 0,
            string symbolNameHint = null,
            bool showDialog = true)
        {
            try
            {
                // Each check has its own try, so a failing service skips only that check and the
                // next one still runs. The outer catch turns anything else into a refusal.
                try
                {
                    // No journal entry is written in the trading-disabled branch below, unlike the
                    // offline, equity and validation branches.
                    if (BriveTra.Infrastructure.Network.NetworkKillSwitch.IsEngaged || StatusBarStateAccessor.IsDisconnected)
                    {
                        string symNameOff = symbolNameHint ?? (_symbols.Get(symbolId)?.Name ?? "symbol");
                        string opLabelOff = LabelFor(operation);
                        PlayAlarm(BriveTra.Core.Models.Market.Symbols.EnTradabilityReason.TradeStatusClosed);
                        Notify("Platform Offline", $"You are not connected to the broker. {opLabelOff} for {symNameOff} cannot be sent.", opLabelOff, showDialog: false);
                        try { GARVARIA.Application.Journal.Journal.Add(GARVARIA.Domain.Journal.JournalSource.Trade, $"BLOCKED {opLabelOff} ({symNameOff}): platform is offline (kill switch / disconnected)."); } catch { }
                        return false;
                    }
                }
                catch { }

                try
                {
                    var svc = GARVARIA.Infrastructure.Services.AuthenticationService.Instance;
                    if (!svc.IsTradingAllowed)
                    {
                        PlayAlarm(BriveTra.Core.Models.Market.Symbols.EnTradabilityReason.TradeStatusClosed);
                        string symName = symbolNameHint ?? (_symbols.Get(symbolId)?.Name ?? "symbol");
                        string opLabel = LabelFor(operation);
                        Notify("Trade Disabled", "Trading is not allowed for this account (" + symName + ").", opLabel, showDialog: true);
                        return false;
                    }
                }
                catch { }

                if (IsOpeningOperation(operation))
                {
                    try
                    {
                        double equity = BriveTra.Account.Balance.BalanceService.Instance.GetAccountEquity();
                        // A NaN equity lets the operation through, while zero or a negative value
                        // blocks it. The value is printed with at most two decimals, so -12.5
                        // shows as -12.5 and 0 as 0.
                        if (!double.IsNaN(equity) && equity <= 0)
                        {
                            string symName = symbolNameHint ?? (_symbols.Get(symbolId)?.Name ?? "symbol");
                            string opLabel = LabelFor(operation);
                            PlayAlarm(BriveTra.Core.Models.Market.Symbols.EnTradabilityReason.EquityNonPositive);
                            Notify(TitleFor(BriveTra.Core.Models.Market.Symbols.EnTradabilityReason.EquityNonPositive),
                                   $"{symName}: account equity is {equity:0.##}. Opening new positions is not allowed.",
                                   opLabel, showDialog);
                            try { GARVARIA.Application.Journal.Journal.Add(GARVARIA.Domain.Journal.JournalSource.Trade, $"BLOCKED {opLabel} ({symName}): equity={equity:0.##} (non-positive)."); } catch { }
                            return false;
                        }
                    }
                    catch { }
                }

                var result = Validate(symbolId, operation, volume);
                if (result.IsAllowed)
                    return true;

                // The displayed name falls back from the hint to the repository's symbol name,
                // then to the literal "symbol".
                string symStr = symbolNameHint ?? (_symbols.Get(symbolId)?.Name ?? "symbol");
                PlayAlarm(result.Reason);
                Notify(result.Title, symStr + ": " + result.Message, LabelFor(operation), showDialog);
                try { GARVARIA.Application.Journal.Journal.Add(GARVARIA.Domain.Journal.JournalSource.Trade, $"BLOCKED {LabelFor(operation)} ({symStr}): {result.Message}"); } catch { }
                await Task.CompletedTask;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Pending-order changes and the inverse, double and hedge actions count as opening, so
        /// they face the equity, volume and side checks. Everything else goes through the close
        /// check.
        /// </summary>
        private static bool IsOpeningOperation(TradeOperation op)
            => op == TradeOperation.OpenBuy ||
               op == TradeOperation.OpenSell ||
               op == TradeOperation.CreatePendingBuy ||
               op == TradeOperation.CreatePendingSell ||
               op == TradeOperation.ModifyPending ||
               op == TradeOperation.Inverse ||
               op == TradeOperation.Double ||
               op == TradeOperation.Hedge;

        /// <summary>
        /// Only OpenSell and CreatePendingSell map to Sell; every other operation, including
        /// Inverse and Hedge, is checked as a Buy.
        /// </summary>
        private static EnSideType ToSide(TradeOperation op)
            => op == TradeOperation.OpenSell || op == TradeOperation.CreatePendingSell
                ? EnSideType.Sell
                : EnSideType.Buy;

        /// <summary>
        /// Unlisted operations fall back to the enum member name.
        /// </summary>
        private static string LabelFor(TradeOperation op) => op switch
        {
            TradeOperation.OpenBuy              => "Buy",
            TradeOperation.OpenSell             => "Sell",
            TradeOperation.Close                => "Close Position",
            TradeOperation.PartialClose         => "Partial Close",
            TradeOperation.ModifySLTP           => "Modify SL/TP",
            TradeOperation.ClearStopLoss        => "Clear Stop Loss",
            TradeOperation.ClearTakeProfit      => "Clear Take Profit",
            TradeOperation.CreatePendingBuy     => "Buy Pending",
            TradeOperation.CreatePendingSell    => "Sell Pending",
            TradeOperation.ModifyPending        => "Modify Pending",
            TradeOperation.DeletePending        => "Delete Pending",
            TradeOperation.Inverse              => "Inverse Position",
            TradeOperation.Double               => "Double Position",
            TradeOperation.Hedge                => "Hedge Position",
            TradeOperation.CloseByHedge         => "Close By Hedge",
            TradeOperation.CloseAll              => "Close All Positions",
            TradeOperation.ClosePositionsBySymbol => "Close Positions By Symbol",
            TradeOperation.DeletePendingBySymbol => "Delete Pending By Symbol",
            _ => op.ToString()
        };

        /// <summary>
        /// Any reason not listed here is titled "Trade Rejected".
        /// </summary>
        private static string TitleFor(EnTradabilityReason reason) => reason switch
        {
            EnTradabilityReason.MarketClosed => "Market Is Closed",
            EnTradabilityReason.TradeStatusClosed        => "Trading Disabled",
            EnTradabilityReason.SideNotAllowedByTradeMode       => "Side Not Allowed",
            EnTradabilityReason.TradeTypeJustClose          => "Only Closing Allowed",
            EnTradabilityReason.SymbolNotFound      => "Symbol Not Available",
            EnTradabilityReason.VolumeBelowMinimum     => "Volume Below Minimum",
            EnTradabilityReason.VolumeAboveMaximum     => "Volume Above Maximum",
            EnTradabilityReason.VolumeNotMultipleOfStep     => "Invalid Volume Step",
            EnTradabilityReason.VolumeInvalid          => "Invalid Volume",
            EnTradabilityReason.EquityNonPositive         => "Insufficient Equity",
            _ => "Trade Rejected"
        };

        private static string LocalizeMessage(
            EnTradabilityReason reason,
            string operation,
            string fallback)
        {
            try
            {
                // For example, reason MarketClosed looks up "Trade.Validation.MarketClosed". A
                // blank result, or the key returned unchanged, counts as no translation, and the
                // fallback is returned.
                var key = $"Trade.Validation.{reason}";
                var translated = LocalizationService.Instance.Translate(key);
                if (!string.IsNullOrWhiteSpace(translated) &&
                    !string.Equals(translated, key, StringComparison.Ordinal))
                    return translated;
            }
            catch { }

            return fallback;
        }

        private static void PlayAlarm(EnTradabilityReason reason)
        {
            try
            {
                // A closed market gets the error sound. Every other refusal gets the alert sound,
                // including offline and disabled trading, which pass TradeStatusClosed.
                var sound = reason == EnTradabilityReason.MarketClosed
                    ? SoundType.Error
                    : SoundType.Alert;
                SoundService.Instance.PlaySound(sound);
            }
            catch { }
        }

        private static void Notify(string title, string message, string opLabel, bool showDialog)
        {
            // Posted to the UI thread so callers on any thread can notify, and any failure inside
            // is swallowed. The toast caption reads, for example, "Buy blocked - Market Is
            // Closed".
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    ToastService.Instance.ShowError(message, $"{opLabel} blocked - {title}");
                }
                catch (Exception) { }
            });
        }
    }
}
