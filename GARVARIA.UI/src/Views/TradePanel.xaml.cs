using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Views
{
    public partial class TradePanel : UserControl
    {
        private void OnPendingOrderCellDoubleClick(object sender, PointerPressedEventArgs e)
        {
            try
            {
                // Avalonia may reuse dependency objects across containers.
                // Use the source control itself, not e.Source, to avoid ambiguous/stale casts.
                var point = e.GetCurrentPoint(sender as Avalonia.Visual);
                if (!point.Properties.IsLeftButtonPressed)
                {
                    return;
                }

                if (!(sender is TextBlock textBlock))
                {
                    return;
                }

                var order = textBlock.DataContext;
                if (order == null)
                {
                    return;
                }

                var column = textBlock.Tag?.ToString();
                bool isArmColumn = column == "Symbol" || column == "Ticket" || column == "Time";

                if (isArmColumn)
                {
                    var symbol = order.GetType().GetProperty("Symbol")?.GetValue(order)?.ToString();
                    var symbolIdObj = order.GetType().GetProperty("SymbolId")?.GetValue(order);

                    if (!string.IsNullOrEmpty(symbol) && symbolIdObj is SymbolId symbolId)
                    {
                        ArmDragToChart(PendingOrdersDataGrid, e, symbol, symbolId);
                    }
                }


                var now = DateTime.Now;
                if ((now - _lastPendingOrdersCellClickTime).TotalMilliseconds <= 500 &&
                    _lastPendingOrdersClickedCell == textBlock)
                {
                    OpenMarketExecutionForPendingOrder(order);
                    _lastPendingOrdersCellClickTime = DateTime.MinValue;
                    _lastPendingOrdersClickedCell = null;
                    e.Handled = true;
                    return;
                }

                _lastPendingOrdersCellClickTime = now;
                _lastPendingOrdersClickedCell = textBlock;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ERROR in OnPendingOrderCellDoubleClick: {ex.Message}");
            }
        }

        private void OpenModifyPositionWindow(PositionViewModel position)
        {
            try
            {
                // Show modeless Modify Position window (non-blocking)
                TradingWindowManager.Instance.ShowModifyPositionWindow(position);
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.UI, $"Error opening Modify Position window: {ex.Message}");
            }
        }

        /// <summary>
        /// Prepara el inicio de un posible drag desde un DataGrid de trading
        /// para abrir un chart del mismo símbolo. No inicia el drag inmediatamente.
        /// </summary>
        private void ArmDragToChart(DataGrid sourceGrid, PointerPressedEventArgs e, string symbol, SymbolId symbolId)
        {
            var point = e.GetCurrentPoint(sourceGrid);
            if (!point.Properties.IsLeftButtonPressed)
            {
                return;
            }

            _dragStartPoint = point.Position;
            _dragSourceSymbol = symbol;
            _dragSourceSymbolId = symbolId;
            _dragArmed = true;
            _isDragging = false;
        }

        /// <summary>
        /// Maneja el movimiento del puntero sobre un DataGrid para iniciar el drag al par cuando se supera el umbral.
        /// </summary>
        private async void DataGrid_PointerMovedForDrag(object sender, PointerEventArgs e)
        {
            if (!_dragArmed || string.IsNullOrEmpty(_dragSourceSymbol))
            {
                return;
            }

            var point = e.GetCurrentPoint(sender as Visual);
            if (!point.Properties.IsLeftButtonPressed)
            {
                ResetDragState();
                return;
            }

            var currentPoint = point.Position;
            var delta = currentPoint - _dragStartPoint;
            var threshold = 10;

            if (!_isDragging && (Math.Abs(delta.X) > threshold || Math.Abs(delta.Y) > threshold))
            {
                _isDragging = true;
                // Iniciar drag&drop de forma diferida
                var data = new DataObject();
                data.Set(DataFormats.Text, _dragSourceSymbol);
                data.Set("Symbol", _dragSourceSymbol);
                data.Set("SymbolId", _dragSourceSymbolId);

                await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy);
                ResetDragState();
            }
        }

        /// <summary>
        /// Maneja la liberación del puntero en un DataGrid de trading para cancelar drag pendiente si no hubo arrastre real.
        /// </summary>
        private void DataGrid_PointerReleasedForDrag(object sender, PointerReleasedEventArgs e)
        {
            if (!_isDragging)
            {
                ResetDragState();
            }
        }

        private void ResetDragState()
        {
            _dragArmed = false;
            _isDragging = false;
            _dragSourceSymbol = null;
            _dragSourceSymbolId = default;
        }

        /// <summary>
        /// Opens Market Execution confirmation when double-clicking Symbol cell in PendingOrders
        /// </summary>
        private async void OpenMarketExecutionForPendingOrder(dynamic pendingOrder)
        {
            try
            {
                // Extract data from pending order
                string orderTypeDescription = pendingOrder.OrderTypeDescription?.ToString() ?? "";
                string symbol = pendingOrder.Symbol?.ToString() ?? "";
                object symbolIdObj = pendingOrder.GetType().GetProperty("SymbolId")?.GetValue(pendingOrder);
                var ticket = pendingOrder.Ticket?.ToString() ?? "";
                string volume = pendingOrder.Volume?.ToString() ?? "";

                // Parse volume as decimal
                if (!decimal.TryParse(volume, out var volumeDecimal))
                {
                    Journal.Add(JournalSource.UI, $"Error: Could not parse volume '{volume}'");
                    return;
                }

                // Determine transaction type from order type description
                int transactionType; // 0 = Buy, 1 = Sell

                if (orderTypeDescription.Contains("Buy", StringComparison.OrdinalIgnoreCase))
                {
                    transactionType = 0; // Buy
                }
                else if (orderTypeDescription.Contains("Sell", StringComparison.OrdinalIgnoreCase))
                {
                    transactionType = 1; // Sell
                }
                else
                {
                    Journal.Add(JournalSource.UI, $"Error: Unknown order type '{orderTypeDescription}'");
                    return;
                }

                // Close the Trade Panel window before showing Market Execution dialog
                try
                {
                    var tradePanelWindow = TradingWindowManager.Instance.TradePanelWindow;
                    if (tradePanelWindow != null)
                    {
                        tradePanelWindow.Hide();
                    }
                }
                catch (Exception exClose)
                {
                    Journal.Add(GARVARIA.Domain.Journal.JournalSource.UI, $"Error closing TradePanel: {exClose.Message}");
                }

                // Show Market Execution confirmation window
                try
                {
                    var symbolId = symbolIdObj is BriveTra.Core.Models.ValueObject.SymbolId existingSymbolId
                        ? existingSymbolId
                        : GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbols().FirstOrDefault(s => s.Name == symbol)?.Id ?? default;
                    TradingWindowManager.Instance.ShowMarketExecution(
                        symbolId: symbolId,
                        transactionTypeInt: transactionType,
                        volume: volumeDecimal);
                }
                catch (Exception ex)
                {
                    Journal.Add(JournalSource.UI, $"Error displaying Market Execution confirmation: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.UI, $"Error in OpenMarketExecutionForPendingOrder: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens a New Order window in Modify mode with the position data pre-filled
        /// </summary>
        private async void OpenNewOrderWindow(PositionViewModel position)
        {
            try
            {
                // Show modeless New Order window in Modify mode
                await Task.Run(() =>
                {
                    System.Threading.SpinWait.SpinUntil(() => false, 50); // Brief delay for window to close
                });

                TradingWindowManager.Instance.ShowNewOrder(
                    symbol: position.Symbol,
                    price: double.TryParse(position.CurrentPrice, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var currentPrice) ? currentPrice : position.Price,
                    volume: position.Lots,
                    mode: OrderMode.ModifyPosition,
                    position: position
                );
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.System, $"Error opening New Order window: {ex.Message}");
            }
        }

        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.6.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
            var nameScope = this.FindNameScope();
            TitleBarBorder = nameScope?.Find<Border>("TitleBarBorder");
            PinButton = nameScope?.Find<Button>("PinButton");
            CloseButton = nameScope?.Find<Button>("CloseButton");
            TradeContentScrollViewer = nameScope?.Find<ScrollViewer>("TradeContentScrollViewer");
            PositionsDataGrid = nameScope?.Find<DataGrid>("PositionsDataGrid");
            PositionsContextMenu = nameScope?.Find<ContextMenu>("PositionsContextMenu");
            PendingOrdersDataGrid = nameScope?.Find<DataGrid>("PendingOrdersDataGrid");
            PendingOrdersContextMenu = nameScope?.Find<ContextMenu>("PendingOrdersContextMenu");
            NewsViewControl = nameScope?.Find<NewsView>("NewsViewControl");
        }

        private void OnPositionsTemplateApplied(object sender, TemplateAppliedEventArgs e)
        {
            TryResolvePositionsHeadersPresenter();
        }
    }
}
