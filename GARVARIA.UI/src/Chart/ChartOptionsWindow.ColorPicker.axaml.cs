/*
 * Backs the chart options dialog: title-bar dragging, the OK, Cancel, Reset and Help buttons, and
 * a palette popup for choosing any of the view model's color properties. A color swatch is a
 * Border whose Tag holds a view-model property name. Pressing it reads the current value by that
 * name, builds a popup in code and shows it beside the swatch. A tile press then writes the chosen
 * color back by the same name and sets the scheme index to custom. The _activeColorPopup field is
 * shared by these steps so that only one palette is open at a time. The file also holds a
 * recursive theming walker keyed on style classes, and a price-to-pixel mapping for a candlestick
 * preview.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;

namespace GARVARIA.UI.Chart
{
    public partial class ChartOptionsWindow : Window
    {
        // ── Color Palette ──
        private static readonly Color[] ColorPalette = new[]
        {
            Color.Parse("#000000"), (Color.Parse("#1A1A1A")), (Color.Parse("#333333")), (Color.Parse("#4D4D4D")),
            Color.Parse("#666666"), (Color.Parse("#808080")), (Color.Parse("#999999")), (Color.Parse("#B3B3B3")),
            Color.Parse("#CCCCCC"), Color.Parse("#E6E6E6"), (Color.Parse("#FFFFFF")),
            Color.Parse("#330000"), Color.Parse("#660000"), Color.Parse("#990000"), Color.Parse("#CC0000"),
            Color.Parse("#FF0000"), Color.Parse("#FF3333"), Color.Parse("#FF6666"), Color.Parse("#FF9999"),
            Color.Parse("#FFCCCC"), (Color.Parse("#FFE6E6")), (Color.Parse("#D93333")),
            Color.Parse("#003300"), Color.Parse("#006600"), Color.Parse("#009900"), Color.Parse("#00CC00"),
            Color.Parse("#00FF00"), (Color.Parse("#33FF33")), (Color.Parse("#66FF66")), (Color.Parse("#99FF99")),
            (Color.Parse("#CCFFCC")), (Color.Parse("#E6FFE6")), (Color.Parse("#089981")),
            Color.Parse("#000033"), Color.Parse("#000066"), Color.Parse("#000099"), Color.Parse("#0000CC"),
            Color.Parse("#0000FF"), (Color.Parse("#3333FF")), (Color.Parse("#6666FF")), (Color.Parse("#9999FF")),
            (Color.Parse("#CCCCFF")), Color.Parse("#E6E6FF"), (Color.Parse("#335DD9")),
            Color.Parse("#333300"), Color.Parse("#666600"), Color.Parse("#999900"), Color.Parse("#CCCC00"),
            Color.Parse("#FFFF00"), (Color.Parse("#FF9900")), (Color.Parse("#FF6600")), (Color.Parse("#CC6600")),
            Color.Parse("#996633"), (Color.Parse("#FFD700")), (Color.Parse("#FFA500")),
            Color.Parse("#330033"), Color.Parse("#660066"), Color.Parse("#990099"), Color.Parse("#CC00CC"),
            Color.Parse("#FF00FF"), (Color.Parse("#FF66FF")), (Color.Parse("#CC99CC")), Color.Parse("#993366"), Color.Parse("#FF69B4"), (Color.Parse("#9370DB")),
            Color.Parse("#778899"), Color.Parse("#003333"), Color.Parse("#006666"), Color.Parse("#009999"),
            Color.Parse("#00CCCC"), (Color.Parse("#00FFFF")), (Color.Parse("#33FFFF")), (Color.Parse("#66FFFF")),
            Color.Parse("#99FFFF"), Color.Parse("#20B2AA"), (Color.Parse("#32CD32")), (Color.Parse("#00C000")),
        };

        // ── Sample candlestick data for the preview ──
        private static readonly (double O, double H, double L, double C)[] SampleCandles =
        {
            (0.71580, 0.71620, 0.71550, 0.71600),
            (0.71600, 0.71630, 0.71560, 0.71570),
            (0.71570, 0.71610, 0.71540, 0.71590),
            (0.71590, 0.71650, 0.71580, 0.71640),
            (0.71640, 0.71660, 0.71580, 0.71590),
            (0.71590, 0.71620, 0.71550, 0.71560),
            (0.71560, 0.71600, 0.71520, 0.71580),
            (0.71580, 0.71680, 0.71570, 0.71660),
            (0.71660, 0.71700, 0.71620, 0.71640),
            (0.71640, 0.71720, 0.71630, 0.71700),
            (0.71700, 0.71740, 0.71670, 0.71680),
            (0.71680, 0.71730, 0.71650, 0.71720),
            (0.71720, 0.71780, 0.71700, 0.71760),
            (0.71760, 0.71770, 0.71680, 0.71690),
            (0.71690, 0.71740, 0.71660, 0.71730),
            (0.71730, 0.71750, 0.71650, 0.71660),
            (0.71660, 0.71720, 0.71630, 0.71700),
            (0.71700, 0.71780, 0.71680, 0.71770),
            (0.71770, 0.71820, 0.71740, 0.71760),
            (0.71760, 0.71840, 0.71730, 0.71830),
            (0.71830, 0.71860, 0.71780, 0.71790),
            (0.71790, 0.71850, 0.71760, 0.71840),
            (0.71840, 0.71920, 0.71830, 0.71900),
            (0.71900, 0.71940, 0.71860, 0.71870),
            (0.71870, 0.71920, 0.71840, 0.71910),
            (0.71910, 0.71960, 0.71880, 0.71890),
            (0.71890, 0.71930, 0.71850, 0.71920),
            (0.71920, 0.72000, 0.71900, 0.71980),
            (0.71980, 0.72040, 0.71960, 0.72000),
            (0.72000, 0.72100, 0.71980, 0.72080),
            (0.72080, 0.72120, 0.72020, 0.72040),
            (0.72040, 0.72090, 0.72000, 0.72070),
            (0.72070, 0.72150, 0.72050, 0.72140),
            (0.72140, 0.72180, 0.72100, 0.72120),
            (0.72120, 0.72200, 0.72090, 0.71650),
        };

        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts a window move; BeginMoveDrag takes the pressed event
            // so the drag follows that pointer.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void OkButton_Click(object? sender, RoutedEventArgs e)
        {
            // DialogResult is set before Close, so code that reads it once the window has closed
            // sees the outcome. If DataContext is not the view model, the window still closes but
            // records nothing.
            if (DataContext is ChartOptionsViewModel vm)
            {
                vm.DialogResult = true;
            }
            Close();
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            // Cancel mirrors OK but records false; the view model's color edits are not undone
            // here.
            if (DataContext is ChartOptionsViewModel vm)
            {
                vm.DialogResult = false;
            }
            Close();
        }

        private void ResetButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is ChartOptionsViewModel vm)
            {
                // Reset leaves the dialog open, so the user can keep editing or cancel after
                // restoring defaults.
                vm.ResetToDefaults();
            }
        }

        private void HelpButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser on .NET.
                // Any failure, such as having no handler for the link, is swallowed, so the click
                // then does nothing.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://docs.chartdesk.example/chart-options",
                    UseShellExecute = true
                });
            }
            catch
            {
                // Ignore if help can't be opened
            }
        }

        // ──────────────────────────────────────────────────────────────
        //  Color Picker: palette popup
        // ──────────────────────────────────────────────────────────────

        private void ColorSwatch_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only Border swatches react. Their Tag must be the exact name of a view-model color
            // property, such as "GridColor", because both switches below match on it.
            if (sender is not Border swatch) return;

            var tag = swatch.Tag as string;
            if (string.IsNullOrEmpty(tag)) return;
            // Without the view model there is nothing to read or write, so no popup appears.
            if (DataContext is not ChartOptionsViewModel vm) return;

            // Determine the current color
            Color currentColor = GetColorFromViewModel(vm, tag);

            // Show the palette popup anchored to the swatch
            ShowColorPicker(swatch, tag, currentColor, vm);
        }

        /// <summary>
        /// Maps a property name to its current color. An unknown name yields white, so the picker
        /// then highlights the #FFFFFF tile as if white were selected. Any new color property must
        /// be added here and in SetColorOnViewModel with the same name.
        /// </summary>
        private Color GetColorFromViewModel(ChartOptionsViewModel vm, string propertyName)
        {
            return propertyName switch
            {
                nameof(vm.BackgroundColor) => vm.BackgroundColor,
                nameof(vm.ForegroundColor) => vm.ForegroundColor,
                nameof(vm.GridColor) => vm.GridColor,
                nameof(vm.BarUpColor) => vm.BarUpColor,
                nameof(vm.BarDownColor) => vm.BarDownColor,
                nameof(vm.BullCandleColor) => vm.BullCandleColor,
                nameof(vm.BearCandleColor) => vm.BearCandleColor,
                nameof(vm.LineChartColor) => vm.LineChartColor,
                nameof(vm.VolumesColor) => vm.VolumesColor,
                nameof(vm.BidPriceLineColor) => vm.BidPriceLineColor,
                nameof(vm.AskPriceLineColor) => vm.AskPriceLineColor,
                nameof(vm.LastPriceLineColor) => vm.LastPriceLineColor,
                nameof(vm.StopLevelsColor) => vm.StopLevelsColor,
                _ => Color.Parse("#FFFFFF")
            };
        }

        /// <summary>
        /// The scheme index is set to 3 before the switch. A name that matches no case therefore
        /// still changes the scheme, while no color changes.
        /// </summary>
        private void SetColorOnViewModel(ChartOptionsViewModel vm, string propertyName, Color color)
        {
            // Switch to Custom scheme when user manually picks a color
            vm.SelectedSchemeIndex = 3; // Custom
            // A name absent from these cases is ignored silently, with no exception.
            switch (propertyName)
            {
                case nameof(vm.BackgroundColor): vm.BackgroundColor = color; break;
                case nameof(vm.ForegroundColor): vm.ForegroundColor = color; break;
                case nameof(vm.GridColor): vm.GridColor = color; break;
                case nameof(vm.BarUpColor): vm.BarUpColor = color; break;
                case nameof(vm.BarDownColor): vm.BarDownColor = color; break;
                case nameof(vm.BullCandleColor): vm.BullCandleColor = color; break;
                case nameof(vm.BearCandleColor): vm.BearCandleColor = color; break;
                case nameof(vm.LineChartColor): vm.LineChartColor = color; break;
                case nameof(vm.VolumesColor): vm.VolumesColor = color; break;
                case nameof(vm.BidPriceLineColor): vm.BidPriceLineColor = color; break;
                case nameof(vm.AskPriceLineColor): vm.AskPriceLineColor = color; break;
                case nameof(vm.LastPriceLineColor): vm.LastPriceLineColor = color; break;
                case nameof(vm.StopLevelsColor): vm.StopLevelsColor = color; break;
            }
        }

        private void ShowColorPicker(Border anchorBorder, string propertyName, Color currentColor, ChartOptionsViewModel vm)
        {
            // Close any existing popup
            if (_activeColorPopup != null)
            {
                // Setting IsOpen to false raises that popup's Closed handler. The field is cleared
                // here as well, so a new popup always replaces the old one.
                _activeColorPopup.IsOpen = false;
                _activeColorPopup = null;
            }

            // Light dismiss closes the popup on a click outside it. It sits to the right of the
            // swatch, shifted 8 px right and 10 px up.
            var popup = new Popup
            {
                PlacementTarget = anchorBorder,
                Placement = PlacementMode.Right,
                HorizontalOffset = 8,
                VerticalOffset = -10,
                IsLightDismissEnabled = true
            };
            // The field is stored before the popup opens, so a tile press or the next swatch press
            // can find and close it.
            _activeColorPopup = popup;

            // Popup container
            var popupBorder = new Border
            {
                CornerRadius = new Avalonia.CornerRadius(10),
                Padding = new Avalonia.Thickness(10),
                BorderThickness = new Avalonia.Thickness(1.5),
                BorderBrush = new SolidColorBrush(Color.Parse("#3A4260")),
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.Parse("#2A3050"), 0),
                        new GradientStop(Color.Parse("#1E2438"), 1)
                    }
                },
                BoxShadow = BoxShadows.Parse("0 6 20 0 #60000000, 0 2 6 0 #40000000")
            };

            // Inner layout: title + color grid
            var innerPanel = new StackPanel { Spacing = 8 };

            // Title
            string propName = propertyName.Replace("Color", "").Replace("PriceLine", " Price Line").Replace("Candle", " Candle").Replace("Levels", " Levels");
            // The title is derived from the property name by string replacement. For example,
            // "BidPriceLineColor" loses "Color" and becomes "Bid Price Line". "BullCandleColor"
            // becomes "Bull Candle", and "StopLevelsColor" becomes "Stop Levels".
            var titleText = new TextBlock
            {
                Text = propName,
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#8892A8")),
                Margin = new Avalonia.Thickness(2, 0, 0, 4)
            };
            innerPanel.Children.Add(titleText);

            // Color grid — WrapPanel capped at 286px (11 tiles per row)
            var gridPanel = new WrapPanel();
            // Each tile takes 22 px plus a 2 px margin on each side, so 26 px in all; 286 / 26 =
            // 11 tiles fit on a row before the panel wraps.
            gridPanel.MaxWidth = 286;
            gridPanel.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;

            foreach (var col in ColorPalette)
            {
                // Color equality compares all four channels, alpha included. A current color not
                // in the palette, or with a different alpha, highlights no tile.
                var isSelected = col == currentColor;

                var colorTile = new Border
                {
                    Width = 22,
                    Height = 22,
                    CornerRadius = new Avalonia.CornerRadius(4),
                    Margin = new Avalonia.Thickness(2),
                    BorderThickness = new Avalonia.Thickness(isSelected ? 2.5 : 1),
                    BorderBrush = isSelected
                        ? new SolidColorBrush(Color.Parse("#5B9CFF"))
                        : new SolidColorBrush(Color.Parse("#3A4260")),
                    Background = new SolidColorBrush(col),
                    Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                    BoxShadow = BoxShadows.Parse(isSelected ? "0 0 6 0 #605B9CFF" : "0 1 3 0 #25000000"),
                };

                // Both the press and the pointer-exit handlers close over this per-tile copy of
                // the palette color.
                var capturedColor = col;
                // A press writes the color, closes the popup and clears the field in that order.
                // The Closed handler then finds the field already null.
                colorTile.PointerPressed += (_, _) =>
                {
                    SetColorOnViewModel(vm, propertyName, capturedColor);
                    popup.IsOpen = false;
                    _activeColorPopup = null;
                };

                // Hover effect
                colorTile.PointerEntered += (s, _) =>
                {
                    if (s is Border b)
                    {
                        // The hover look replaces both the border and the shadow; PointerExited
                        // restores them.
                        b.BorderBrush = new SolidColorBrush(Color.Parse("#7BABFF"));
                        b.BoxShadow = BoxShadows.Parse("0 0 8 0 #507BABFF");
                    }
                };
                colorTile.PointerExited += (s, _) =>
                {
                    if (s is Border b)
                    {
                        // The look is restored by comparing against currentColor as it was when
                        // the popup was built, not against the view model's live value. The colors
                        // and shadows match those used when the tile was created.
                        b.BorderBrush = new SolidColorBrush(capturedColor == currentColor
                            ? Color.Parse("#5B9CFF")
                            : Color.Parse("#3A4260"));
                        b.BoxShadow = BoxShadows.Parse(capturedColor == currentColor
                            ? "0 0 6 0 #605B9CFF"
                            : "0 1 3 0 #25000000");
                    }
                };

                // Tiles are added in palette order, so rows follow the array's order, 11 per row.
                gridPanel.Children.Add(colorTile);
            }

            // The bottom row shows the color the popup opened with; it does not follow hover.
            innerPanel.Children.Add(gridPanel);

            // Current color preview
            var bottomRow = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                Margin = new Avalonia.Thickness(2, 4, 0, 0)
            };

            // Current color preview
            var currentSwatch = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new Avalonia.CornerRadius(3),
                Background = new SolidColorBrush(currentColor),
                BorderThickness = new Avalonia.Thickness(1),
                BorderBrush = new SolidColorBrush(Color.Parse("#3A4260")),
            };
            bottomRow.Children.Add(currentSwatch);

            // The label uses the Color's default string form. It is fixed when the popup is built
            // and is not updated while the popup is open.
            var currentLabel = new TextBlock
            {
                Text = $"Current: {currentColor}",
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.Parse("#7882A0")),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            bottomRow.Children.Add(currentLabel);

            innerPanel.Children.Add(bottomRow);

            popupBorder.Child = innerPanel;
            // The popup's content is complete before it is attached and opened, so it first shows
            // fully built.
            popup.Child = popupBorder;

            // Add popup to the window's visual tree
            if (Content is Grid panel)
            {
                // Avoid duplicate children
                if (!panel.Children.Contains(popup))
                {
                    // The popup is attached only when the window content is a Grid. Each opening
                    // creates a new Popup and adds it here, and the Grid keeps it after it closes.
                    panel.Children.Add(popup);
                }
            }

            // The field is cleared only if it still points at this popup. A Closed event from an
            // older popup that is being replaced therefore does not clear the newer one.
            popup.Closed += (_, _) =>
            {
                if (_activeColorPopup == popup)
                    _activeColorPopup = null;
            };

            // The popup opens last, after its placement target, child and Closed handler are all
            // in place.
            popup.IsOpen = true;
        }

        // ──────────────────────────────────────────────────────────────
        //  Theme application
        // ──────────────────────────────────────────────────────────────

        private struct ThemeBrushes
        {
            /// <summary>
            /// SurfaceBrushA styles CoCard borders and buttons; CoSection borders (the colour
            /// swatches) take only BorderBrush, which CoCard borders share for their outlines.
            /// </summary>
            public IBrush? SurfaceBrushA;
            public IBrush? SurfaceBrushC;
            /// <summary>
            /// This border brush is shared by CoCard and CoSection borders.
            /// </summary>
            public IBrush? BorderBrush;
            /// <summary>
            /// Used for CoTitle text and for the foreground of check boxes, radio buttons and
            /// buttons.
            /// </summary>
            public IBrush? PrimaryBrush;
            /// <summary>
            /// Used for CoSecTitle, CoLabel and CoColorLabel text.
            /// </summary>
            public IBrush? SecondaryBrush;
            /// <summary>
            /// Used for CoSub text and for tab item headers.
            /// </summary>
            public IBrush? SubtleBrush;
        }

        /// <summary>
        /// Walks a control tree depth first and sets brushes by control type and style class. The
        /// struct is passed by ref so it is not copied at every level; the walk only reads it. A
        /// null control, such as an empty Decorator child, ends that branch.
        /// </summary>
        private static void ApplyThemeToControl(Control? ctl, ref ThemeBrushes brushes)
        {
            if (ctl == null) return;

            var classes = ctl.Classes;

            if (ctl is Border border)
            {
                // CoCard is checked first, so a border carrying both classes gets card styling,
                // background included.
                if (classes.Contains("CoCard"))
                {
                    border.Background = brushes.SurfaceBrushA;
                    border.BorderBrush = brushes.BorderBrush;
                }
                else if (classes.Contains("CoSection"))
                {
                    // CoSection borders are the colour swatches: they keep the colour they show.
                    border.BorderBrush = brushes.BorderBrush;
                }
            }

            if (ctl is TextBlock textBlock)
            {
                // Only the first matching class applies. A TextBlock with both CoTitle and CoSub
                // gets PrimaryBrush.
                if (classes.Contains("CoTitle"))
                    textBlock.Foreground = brushes.PrimaryBrush;
                else if (classes.Contains("CoSub"))
                    textBlock.Foreground = brushes.SubtleBrush;
                else if (classes.Contains("CoSecTitle"))
                    textBlock.Foreground = brushes.SecondaryBrush;
                else if (classes.Contains("CoLabel") || classes.Contains("CoColorLabel"))
                    textBlock.Foreground = brushes.SecondaryBrush;
            }

            // Type checks are separate ifs rather than else-ifs, so a control that matches several
            // types receives every matching assignment.
            if (ctl is CheckBox checkBox)
                checkBox.Foreground = brushes.PrimaryBrush;

            if (ctl is RadioButton radioButton)
                radioButton.Foreground = brushes.PrimaryBrush;

            // In Avalonia, CheckBox and RadioButton derive from Button through ToggleButton. They
            // reach this branch as well and take SurfaceBrushA as their background.
            if (ctl is Button button)
            {
                button.Foreground = brushes.PrimaryBrush;
                button.Background = brushes.SurfaceBrushA;
            }

            if (ctl is TabItem tabItem)
                tabItem.Foreground = brushes.SubtleBrush;

            // Recurse into children
            if (ctl is Panel panel)
            {
                // Exactly one child-walking branch runs, in this order: Panel, Decorator (which
                // covers Border), ContentControl, then ItemsControl.
                foreach (var child in panel.Children)
                {
                    ApplyThemeToControl(child, ref brushes);
                }
            }
            else if (ctl is Decorator decorator)
            {
                ApplyThemeToControl(decorator.Child, ref brushes);
            }
            else if (ctl is ContentControl contentControl)
            {
                // Content that is not a Control, such as a plain string, becomes null and is
                // skipped. A TabItem's header is not walked, only its content.
                ApplyThemeToControl(contentControl.Content as Control, ref brushes);
            }
            else if (ctl is ItemsControl itemsControl)
            {
                // Items are reached through the logical tree, so generated containers such as
                // TabItems are visited once they exist.
                foreach (var logical in itemsControl.GetLogicalChildren())
                {
                    if (logical is Control childControl)
                        ApplyThemeToControl(childControl, ref brushes);
                }
            }
        }

        // ──────────────────────────────────────────────────────────────
        //  Sample Candlestick Preview
        // ──────────────────────────────────────────────────────────────

        /// <summary>Vertical scale of the preview: plot height and the padded price range.</summary>
        private struct PreviewParams
        {
            /// <summary>
            /// Plot height in pixels; a price of MinPrice maps to this y, at the bottom of the
            /// plot.
            /// </summary>
            public double H;
            public double MinPrice;
            /// <summary>
            /// Price span that maps onto the full height H. It must not be zero: the double
            /// division would then give infinity or NaN, not an exception.
            /// </summary>
            public double PriceRange;
        }

        /// <summary>
        /// The mapping is linear. For example, with H = 100, MinPrice = 0.7150 and PriceRange =
        /// 0.0080, a price of 0.7170 is 0.25 of the range, so y = 100 − 25 = 75. A price above
        /// MinPrice + PriceRange gives a negative y, above the plot.
        /// </summary>
        private static double PriceToY(double price, ref PreviewParams p)
        {
            // Higher price = higher on screen (lower y value)
            return p.H - ((price - p.MinPrice) / p.PriceRange) * p.H;
        }
    }
}
