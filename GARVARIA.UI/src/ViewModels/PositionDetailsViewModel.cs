/*
 * Backs a details window for one open trading position. It shows the wrapped PositionViewModel's
 * values, keeps editable volume, stop loss, take profit and comment fields seeded from that
 * position, and runs the window's trade commands. Each trade command checks the client connection
 * and market hours through shared services, then sends a request through the trading client. On
 * success it asks PositionLineService to refresh the trade panel, shows a success overlay and
 * closes the window. Any failure ends in ShowError, whose banner hides itself after four seconds,
 * and OrderType drives the layout flags the view reads.
 */
using System;
using System.Collections.Generic;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.Trading.Orders;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using BriveTra.Infrastructure.Session;

using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Threading;
using GARVARIA.UI.Services;
using System.Threading.Tasks;

namespace GARVARIA.UI.ViewModels
{
    /// <summary>
    /// View model for position details window — offers 4 order types:
    ///   Market Execution, Pending Order, Modify Position, Close Position.
    /// </summary>
    public partial class PositionDetailsViewModel : ObservableObject
    {
        /// <summary>
        /// Set once in a constructor; every read-only display property forwards to it, and the
        /// commands take its SymbolId and TicketNumber from it.
        /// </summary>
        private readonly PositionViewModel _position;

        /// <summary>
        /// Set by ShowError; cleared by its four-second timer or by ShowSuccessAndCloseAsync.
        /// </summary>
        [ObservableProperty]
        private bool _isErrorBannerVisible;

        /// <summary>
        /// Only ShowSuccessAndCloseAsync sets this, and nothing here sets it back to false; that
        /// same method then closes the window.
        /// </summary>
        [ObservableProperty]
        private bool _isSuccessOverlayVisible;

        [ObservableProperty]
        private string _commentText = string.Empty;

        [ObservableProperty]
        private string _errorBannerText = string.Empty;

        [ObservableProperty]
        private string _fillPolicy = "Fill or Kill";

        /// <summary>
        /// Must match an OrderTypes string exactly, since the view flags compare against these
        /// literals; "Pending Order" and "Modify Position" leave all three flags false.
        /// </summary>
        [ObservableProperty]
        private string _orderType = "Market Execution";

        /// <summary>
        /// Nullable so ClearStopLoss and ClearTakeProfit can represent no level at all; seeded from
        /// the position in both constructors.
        /// </summary>
        [ObservableProperty]
        private double? _stopLoss;

        [ObservableProperty]
        private double? _takeProfit;

        [ObservableProperty]
        private string _successOverlayText = string.Empty;

        /// <summary>
        /// Used as the Amount of every request sent from this window; the 0.01 default is replaced
        /// in both constructors by the position's own volume.
        /// </summary>
        [ObservableProperty]
        private double _volume = 0.01;

        /// <summary>
        /// Null until SetWindow is called; the closing calls use ?. so without it the success path
        /// and CloseWindow leave the window open.
        /// </summary>
        private Window? _window;

        public List<string> OrderTypes { get; } = new()
        {
            "Market Execution",
            "Pending Order",
            "Modify Position",
            "Close Position"
        };

        public List<string> FillPolicies { get; } = new()
        {
            "Fill or Kill",
            "Immediate or Cancel"
        };

        /// <summary>
        /// Builds a fixed sample buy position on EURUSD so the view can render without a live
        /// position.
        /// </summary>
        public PositionDetailsViewModel()
        {
            // Default constructor for design-time or fallback
            _position = new PositionViewModel(new Position
            {
                Id = new BriveTra.Core.Models.ValueObject.TicketId(123456),
                SymbolName = "EURUSD",
                SymbolId = new BriveTra.Core.Models.ValueObject.SymbolId(1),
                Side = BriveTra.Core.Enums.EnSideType.Buy,
                Status = BriveTra.Core.Enums.EnPositionStatus.Open,
                Amount = 0.10,
                OpenPrice = 1.08450,
                CurrentPrice = 1.08520,
                StopLoss = 1.08300,
                TakeProfit = 1.08700,
                ProfitLoss = 7.50,
                OpenCommissionValue = -0.50,
                Interest = 0.25,
                DateTime = DateTime.Now.AddHours(-2),
                SymbolDigits = 5,
                Comment = "Demo position"
            });

            // Initialize editable fields from position
            _volume = double.Parse(_position.Volume);
            // Fields are assigned directly, not through the generated properties, so no
            // PropertyChanged events fire during construction; the volume above is parsed from the
            // position's display text and throws if that text is not a number.
            _stopLoss = _position.StopLoss;
            _takeProfit = _position.TakeProfit;
            _commentText = _position.Comment;
        }

        public PositionDetailsViewModel(PositionViewModel position)
        {
            _position = position;

            // Initialize editable fields from position
            _volume = double.Parse(_position.Volume);
            _stopLoss = _position.StopLoss;
            _takeProfit = _position.TakeProfit;
            _commentText = _position.Comment;
        }

        // View mode helpers
        public bool IsMarketExecution => OrderType == "Market Execution";
        public bool IsClosePositionType => OrderType == "Close Position";
        /// <summary>True for Market Execution AND Close Position — both share the same market-style layout.</summary>
        public bool IsMarketLikeView => IsMarketExecution || IsClosePositionType;

        // Window info
        public string WindowTitle => $"Position #{Ticket} - {Symbol}";
        public string Symbol => _position.Symbol;
        public BriveTra.Core.Models.ValueObject.TicketId Ticket => _position.Ticket;

        // Position info
        public string Type => _position.Type;
        public string TypeColor => _position.TypeColor;
        public string VolumeDisplay => _position.Volume;
        /// <summary>
        /// Each of these calls GetVolumeRule anew, so they give whatever SymbolTradingRules returns
        /// at the moment the view reads them.
        /// </summary>
        public double VolumeIncrement => GetVolumeRule().Step;
        public double VolumeMinimum => GetVolumeRule().Min;
        public double VolumeMaximum => GetVolumeRule().Max;

        private VolumeRule GetVolumeRule()
            => SymbolTradingRules.GetVolumeRule(_position.SymbolId);
        public string OpenPrice => _position.OpenPrice;
        /// <summary>
        /// Fallbacks: "-" with no current price, "0.00" profit and grey "#808080" colour when the
        /// position has none.
        /// </summary>
        public string CurrentPrice => _position.CurrentPrice ?? "-";
        public string StopLossDisplay => _position.StopLossDisplay;
        public string TakeProfitDisplay => _position.TakeProfitDisplay;
        public string Profit => _position.Profit ?? "0.00";
        public string ProfitColor => _position.ProfitColor ?? "#808080";
        public string Commission => _position.Commission;
        public string Swap => _position.Interest;
        public string Time => _position.Time;
        public string Comment => _position.Comment;
        /// <summary>
        /// Treats both an empty comment and the placeholder "-" as no comment.
        /// </summary>
        public bool HasComment => !string.IsNullOrEmpty(_position.Comment) && _position.Comment != "-";

        /// <summary>
        /// Must be called by the window's owner so that the success path and CloseWindow can close
        /// it.
        /// </summary>
        public void SetWindow(Window window)
        {
            _window = window;
        }

        /// <summary>
        /// Show the error banner with the rejection reason and play the rejection sound.
        /// Auto-hides after 4 seconds.
        /// </summary>
        private void ShowError(string reason)
        {
            // Blank reasons become "Operation failed"; others are trimmed, then a leading cross
            // mark and the space after it are removed, e.g. "❌ Volume too small" shows as "Volume
            // too small".
            var clean = string.IsNullOrWhiteSpace(reason) ? "Operation failed" : reason.Trim();
            // Strip any leading ❌ from upstream messages to avoid duplicates with our own icon
            if (clean.StartsWith("❌"))
                clean = clean.TrimStart('❌').Trim();
            ErrorBannerText = clean;
            IsErrorBannerVisible = true;
            // Sound failures are swallowed so the caller still returns normally after the banner
            // is shown.
            try { SoundService.Instance.PlaySound(SoundType.TradeRejected); } catch { }

            // Auto-hide after 4 seconds
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // The delay runs on a thread-pool task, so the hide is marshalled back to the UI
                // thread; the task is discarded, so callers never wait for it.
                await System.Threading.Tasks.Task.Delay(4000);
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsErrorBannerVisible = false;
                });
            });
        }

        /// <summary>
        /// Show a green SUCCESS overlay with a checkmark + message,
        /// hold briefly so the user sees it, then close the window.
        /// </summary>
        private async System.Threading.Tasks.Task ShowSuccessAndCloseAsync(string message)
        {
            // Hides any error banner so it does not sit under the success overlay.
            IsErrorBannerVisible = false;
            SuccessOverlayText = message;
            IsSuccessOverlayVisible = true;
            // Holds the overlay 1400 ms; the awaiting command finishes only after this pause and
            // the close.
            await System.Threading.Tasks.Task.Delay(1400);
            try { _window?.Close(); } catch { }
        }

        // Commands — wrapped in try/catch so an unexpected exception never crashes
        // the window. Any genuine trade rejection from the server returns
        // Success=false and is shown via ShowError + the banner above.

        [RelayCommand]
        private async System.Threading.Tasks.Task SellByMarket()
        {
            // Checks run in a fixed order: connection, market hours, volume rules, then the
            // request; each failing check shows its reason and returns before anything is sent.
            try
            {
                var clientConn = BriveTraClientService.Instance.Client;
                if (clientConn == null)
                {
                    ShowError("Trading client is not connected");
                    return;
                }

                // showDialog false keeps the guard from opening its own dialog, so a closed market
                // surfaces only through this window's banner.
                if (await MarketClosedGuard.IsClosedAsync(_position.SymbolId, "SELL by Market", showDialog: false, symbolNameHint: Symbol))
                {
                    ShowError("Market Is Close");
                    return;
                }

                // Validates Volume against the symbol's rule for a sell; a failure is both shown
                // here and passed to RaiseRejection with the symbol name.
                if (!SymbolTradingRules.TryValidate(_position.SymbolId, Volume, BriveTra.Core.Enums.EnSideType.Sell, out var volReason))
                {
                    ShowError(volReason!);
                    SymbolTradingRules.RaiseRejection(volReason!, Symbol);
                    return;
                }

                // Opens a new sell market order on the position's symbol for Volume with the
                // edited comment; the request carries no reference to the position's ticket.
                var request = new NewMarketOrderRequest
                {
                    AccountId = SessionContextManager.Instance.AccountId,
                    SymbolId = _position.SymbolId,
                    Side = BriveTra.Core.Enums.EnSideType.Sell,
                    Amount = Volume,
                    Comment = CommentText
                };

                var resp = await clientConn.Trading.OpenMarketOrderAsync(request);
                // The guard decides acceptance and supplies the message shown on rejection;
                // showToast false leaves the banner as the only feedback.
                if (MarketOrderResponseGuard.IsAccepted(resp, "Sell", out var msg, showToast: false, volume: Volume))
                {
                    // Refresh is requested before the 1400 ms success pause, so the trade panel
                    // can update while the overlay is visible.
                    PositionLineService.Instance.RequestTradePanelRefresh();
                    await ShowSuccessAndCloseAsync($"Sell successful — {Volume:F2} {Symbol}");
                }
                else
                {
                    ShowError(msg);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any step, including the order call, reach the banner as their
                // bare message.
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Mirrors SellByMarket with the buy side and the "BUY by Market" and "Buy" labels; the
        /// same check order applies.
        /// </summary>
        [RelayCommand]
        private async System.Threading.Tasks.Task BuyByMarket()
        {
            try
            {
                var clientConn = BriveTraClientService.Instance.Client;
                if (clientConn == null)
                {
                    ShowError("Trading client is not connected");
                    return;
                }

                if (await MarketClosedGuard.IsClosedAsync(_position.SymbolId, "BUY by Market", showDialog: false, symbolNameHint: Symbol))
                {
                    ShowError("Market Is Close");
                    return;
                }

                if (!SymbolTradingRules.TryValidate(_position.SymbolId, Volume, BriveTra.Core.Enums.EnSideType.Buy, out var volReason))
                {
                    ShowError(volReason!);
                    SymbolTradingRules.RaiseRejection(volReason!, Symbol);
                    return;
                }

                var request = new NewMarketOrderRequest
                {
                    AccountId = SessionContextManager.Instance.AccountId,
                    SymbolId = _position.SymbolId,
                    Side = BriveTra.Core.Enums.EnSideType.Buy,
                    Amount = Volume,
                    Comment = CommentText
                };

                var resp = await clientConn.Trading.OpenMarketOrderAsync(request);
                if (MarketOrderResponseGuard.IsAccepted(resp, "Buy", out var msg, showToast: false, volume: Volume))
                {
                    PositionLineService.Instance.RequestTradePanelRefresh();
                    await ShowSuccessAndCloseAsync($"Buy successful — {Volume:F2} {Symbol}");
                }
                else
                {
                    ShowError(msg);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task ClosePosition()
        {
            try
            {
                // Parsed inside the try, so unparsable volume text ends in the exception banner;
                // both volume checks run before the connection check, so bad input is reported
                // even while disconnected.
                var positionVolume = double.Parse(_position.Volume);
                if (Volume <= 0)
                {
                    ShowError("Volume must be greater than zero");
                    return;
                }
                // With a 0.10 position, a Volume of 0.15 is rejected here, 0.10 closes fully and
                // 0.04 closes partially.
                if (Volume > positionVolume)
                {
                    ShowError($"Volume to close ({Volume}) cannot be greater than position volume ({positionVolume})");
                    return;
                }

                var clientConn = BriveTraClientService.Instance.Client;
                if (clientConn == null)
                {
                    ShowError("Trading client is not connected");
                    return;
                }

                if (await MarketClosedGuard.IsClosedAsync(_position.SymbolId, "Close Position", showDialog: false, symbolNameHint: Symbol))
                {
                    ShowError("Market Is Close");
                    return;
                }

                // Partial close when user requested less than the full position.
                bool isPartialClose = Volume < positionVolume;

                // Amount is the requested volume rather than the full position size, which is how
                // a partial close is expressed.
                var clientRequest = new BriveTra.Core.Models.Trading.Orders.CloseMarketOrderRequest
                {
                    AccountId = SessionContextManager.Instance.AccountId,
                    PositionId = _position.TicketNumber,
                    Amount = Volume
                };

                var response = await clientConn.Trading.CloseMarketOrderAsync(clientRequest);
                // A null response counts as failure, and its message then reads "Unknown error".
                if (response?.Success == true)
                {
                    if (isPartialClose)
                    {
                        // With a 0.10 position and a Volume of 0.04 this gives 0.06, written as
                        // "0.06" to the matching cached position line so it shows the reduced size
                        // at once.
                        var remainingVolume = positionVolume - Volume;
                        // The shared Positions collection is touched only on the UI thread; lines
                        // are matched by ticket, and a missing list or entry is skipped.
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            var existing = GARVARIA.UI.Services.PositionLineService.Instance.Positions
                                ?.FirstOrDefault(p => p.Ticket == Ticket);
                            if (existing != null)
                                existing.Volume = remainingVolume.ToString("F2");
                        });
                    }
                    GARVARIA.UI.Services.PositionLineService.Instance.RequestTradePanelRefresh();
                    // Full closes report the ticket, partial closes the volume and symbol.
                    await ShowSuccessAndCloseAsync(isPartialClose
                        ? $"Partial close successful — {Volume:F2} {Symbol}"
                        : $"Position #{Ticket} closed successfully");
                }
                else
                {
                    var msg = "Failed to close position: " + (response?.Message ?? "Unknown error");
                    ShowError(msg);
                }
            }
            catch (Exception ex)
            {
                ShowError("Exception closing position: " + ex.Message);
            }
        }

        [RelayCommand]
        private void ClearStopLoss()
        {
            // Clears only the local field; no request is sent from here.
            StopLoss = null;
        }

        [RelayCommand]
        private void ClearTakeProfit()
        {
            TakeProfit = null;
        }

        [RelayCommand]
        private void ModifyPosition()
        {
            try
            {
                // Passes the same PositionViewModel to a separate modify window; any exception
                // from opening it is swallowed and this window stays as it is.
                TradingWindowManager.Instance.ShowModifyPositionWindow(_position);
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        private void CloseWindow()
        {
            // Closes without trading; does nothing if SetWindow was never called.
            _window?.Close();
        }

        /// <summary>
        /// Runs after OrderType changes; the three flags are computed properties, so the view
        /// re-reads them only because of these explicit notifications.
        /// </summary>
        partial void OnOrderTypeChanged(string value)
        {
            OnPropertyChanged(nameof(IsMarketExecution));
            OnPropertyChanged(nameof(IsClosePositionType));
            OnPropertyChanged(nameof(IsMarketLikeView));
        }
    }
}
