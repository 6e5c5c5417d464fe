/*
 * Exposes a chart toolbar control as a set of parameterless EventHandler events that the hosting
 * window subscribes to: drawing tools, chart types, zoom steps and other actions. The constructor
 * builds the markup-defined content, then hooks the visual-tree attach notification so later setup
 * runs in OnAttachedToVisualTree.
 */
using System;
using Avalonia.Controls;

namespace GARVARIA.UI.Views.ToolWindow.Chart
{
    public partial class ChartToolbar : UserControl
    {
        private bool _isMuted;

        public ChartToolbar()
        {
            // Must run first so the controls declared in markup exist before any handler can touch
            // them.
            InitializeComponent();
            // Fires on every attach, so this handler can run more than once if the control is
            // removed and re-added.
            AttachedToVisualTree += OnAttachedToVisualTree;
        }

        // -- API Pública (Eventos para la Ventana) --
        public event EventHandler? NewPositionClicked;
        /// <summary>
        /// Each event stays null until a subscriber is added.
        /// </summary>
        public event EventHandler? NewOrderClicked;
        public event EventHandler? CursorToolClicked;
        public event EventHandler? CrosshairToolClicked;
        public event EventHandler? TrendLineClicked;
        public event EventHandler? HorizontalLineClicked;
        public event EventHandler? VerticalLineClicked;
        public event EventHandler? RayLineClicked;
        public event EventHandler? FibonacciRetracementClicked;
        public event EventHandler? FibonacciFanClicked;
        public event EventHandler? PenToolClicked;
        public event EventHandler? TextToolClicked;
        public event EventHandler? AddLabelClicked;
        public event EventHandler? AddPriceLabelClicked;
        public event EventHandler? StickyNoteClicked;
        public event EventHandler? AddObjectClicked;
        public event EventHandler? ArrowToolClicked;
        
        public event EventHandler? TimeframeClicked;
        public event EventHandler? AddIndicatorClicked;
        public event EventHandler? ChartTypeClicked;
        public event EventHandler? ZoomInClicked;
        public event EventHandler? ZoomResetClicked;
        public event EventHandler? ZoomOutClicked;
        public event EventHandler? ScreenshotClicked;
        public event EventHandler? SettingsClicked;
        public event EventHandler? CandleChartClicked;
        public event EventHandler? BarChartClicked;
        public event EventHandler? LineChartClicked;
        public event EventHandler? AreaChartClicked;
        public event EventHandler? HeikinAshiChartClicked;
    }
}
