/*
 * Builds the cell templates for the trade panel's pending-orders grid. Each template is a
 * FuncDataTemplate that creates new Avalonia controls for every row. Every text cell comes from
 * CreateCell, which adds a shared style class, and CreateBoundCell binds that cell's text to a
 * named property of the row item. The volume cell also routes pointer presses to
 * OnPendingOrderCellDoubleClick. The action cell pairs a placeholder dash with a delete button
 * bound to a command on the enclosing UserControl.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.UI.MarkupExtensions;
using GARVARIA.UI.ViewModels;
using BriveTra.Client;

namespace GARVARIA.UI.Views
{
    public partial class TradePanel : UserControl
    {
        /// <summary>
        /// Style class added to every cell so that all cells can be styled together.
        /// </summary>
        private const string CellClass = "TradePanelCell";
        /// <summary>
        /// Placeholder text for cells that have no bound value.
        /// </summary>
        private const string EmptyCellText = "-";

        private static TextBlock CreateCell()
        {
            var cell = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Left
            };
            cell.Classes.Add(CellClass);
            return cell;
        }

        /// <summary>
        /// The path is resolved against the cell's DataContext, which is the row item the template
        /// is applied to.
        /// </summary>
        private static TextBlock CreateBoundCell(string path)
        {
            var cell = CreateCell();
            cell.Bind(TextBlock.TextProperty, new Binding(path));
            return cell;
        }

        /// <summary>
        /// Unlike the other factories this is an instance method, because the handler it attaches
        /// belongs to this panel instance.
        /// </summary>
        private IDataTemplate CreatePendingVolumeCellTemplate()
        {
            return new FuncDataTemplate<object>((_, _) =>
            {
                var cell = CreateBoundCell("Volume");
                cell.Cursor = new Cursor(StandardCursorType.Hand);
                // Registering for both direct and bubbling routes lets presses on the cell itself
                // or on anything inside it reach the handler.
                cell.AddHandler(InputElement.PointerPressedEvent, OnPendingOrderCellDoubleClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                cell.Tag = "Volume";
                return cell;
            });
        }

        private static IDataTemplate CreatePendingPriceCellTemplate()
        {
            return new FuncDataTemplate<object>((_, _) => CreateBoundCell("Price"));
        }

        private static IDataTemplate CreatePendingStopLossCellTemplate()
        {
            return new FuncDataTemplate<object>((_, _) => CreateBoundCell("StopLoss"));
        }

        private static IDataTemplate CreatePendingTakeProfitCellTemplate()
        {
            return new FuncDataTemplate<object>((_, _) => CreateBoundCell("TakeProfit"));
        }

        private static IDataTemplate CreateEmptyCellTemplate()
        {
            return new FuncDataTemplate<object>((_, _) =>
            {
                var cell = CreateCell();
                cell.Text = EmptyCellText;
                return cell;
            });
        }

        private static IDataTemplate CreatePendingActionCellTemplate()
        {
            return new FuncDataTemplate<object>((_, _) =>
            {
                // The star column gives the dash all remaining width, and the Auto column is sized
                // to the button.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };

                var text = CreateCell();
                Grid.SetColumn(text, 0);
                text.Text = EmptyCellText;
                text.Padding = new Thickness(4, 0, 4, 0);
                grid.Children.Add(text);

                // A fully transparent brush keeps the button invisible apart from its icon, while
                // its whole area can still be clicked.
                var deleteButton = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    Padding = new Thickness(0, 0, 0, 0),
                    Margin = new Thickness(2, 0, 4, 0),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Focusable = true
                };
                Grid.SetColumn(deleteButton, 1);
                // Inside a row the DataContext is the order, so the command is looked up on the
                // nearest UserControl ancestor's DataContext instead.
                deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeletePendingOrderCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                // The path "." passes the row item itself as the command parameter.
                deleteButton.Bind(Button.CommandParameterProperty, new Binding("."));
                // The markup extension is called directly in code, and the 12-pixel icon it
                // returns becomes the button's content.
                deleteButton.Content = new SvgIconExtension("close")
                {
                    Size = 12,
                    Color = Color.FromUInt32(0xFFF53F42u)
                }.ProvideValue(null!);
                grid.Children.Add(deleteButton);

                return grid;
            });
        }
    }
}
