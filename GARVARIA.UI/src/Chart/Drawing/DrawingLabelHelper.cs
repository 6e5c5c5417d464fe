using System;
using System.Globalization;
using Avalonia;
using Avalonia.Media;

namespace GARVARIA.UI.Chart.Drawing
{
    /// <summary>
    /// Shared renderer for the axis annotations attached to drawings — the small
    /// coloured badges that mark a level on the price axis / time axis. Every
    /// "line in the chart" drawing (e.g. HorizontalLine, VerticalLine) reuses
    /// these routines so the look stays consistent.
    /// </summary>
    internal static class DrawingLabelHelper
    {
        private static readonly Typeface Tf = new("Segoe UI");

        /// <summary>
        /// Draws a flush-right price badge at the given Y axis position. No-op
        /// if the Y position is well off the visible price area.
        /// </summary>
        public static void DrawPriceBadge(DrawingContext ctx, double chartWidth, double chartHeight,
            double y, double price, Color color)
        {
            // The 16 px margin equals the badge height, so a level just off the plot area still
            // shows a badge clamped to the top or bottom edge below.
            if (y < -16 || y > chartHeight + 16) return;

            var text = new FormattedText(
                DrawingManager.PriceLabelProvider?.Invoke(price) ?? price.ToString("F5", CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Tf, 9,
                new SolidColorBrush(Colors.White));

            // Badges are at least 52 px wide so short prices don't give a sliver; 5 px padding
            // each side otherwise.
            double badgeW = Math.Max(52, text.Width + 10);
            double badgeX = chartWidth;
            // Centres the 16 px badge on the level, then keeps it fully inside the price area;
            // with y = 3 it sits at 0, not -5.
            double badgeY = Math.Clamp(y - 8, 0, Math.Max(0, chartHeight - 16));
            var bgColor = Color.FromArgb(0xE6, color.R, color.G, color.B);
            var rect = new Rect(badgeX, badgeY, badgeW, 16);
            ctx.DrawRectangle(new SolidColorBrush(bgColor), null, rect, 2, 2);
            ctx.DrawText(text, new Point(
                rect.Left + (rect.Width - text.Width) / 2,
                rect.Top + (rect.Height - text.Height) / 2));
        }

        /// <summary>
        /// Draws a centered time badge at the given X axis position on the time
        /// axis row. No-op if the bar index is off-screen or has no time label.
        /// </summary>
        public static void DrawTimeBadge(DrawingContext ctx, double chartWidth, double chartHeight,
            double x, int barIndex, Color color)
        {
            // 40 px of slack lets a bar just off either edge still show its clamped badge.
            if (x < -40 || x > chartWidth + 40) return;
            var label = DrawingManager.TimeLabelProvider?.Invoke(barIndex);
            if (string.IsNullOrEmpty(label)) return;

            var text = new FormattedText(label, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Tf, 9,
                new SolidColorBrush(Colors.White));

            double badgeW = Math.Max(64, text.Width + 12);
            // Centres the badge on x but keeps it within the width; a 64 px badge at x = 10 starts
            // at 0.
            double badgeX = Math.Clamp(x - badgeW / 2, 0, Math.Max(0, chartWidth - badgeW));
            // Placed at chartHeight, i.e. in the time-axis row below the plot area.
            double badgeY = chartHeight;
            var bgColor = Color.FromArgb(0xFF, color.R, color.G, color.B);
            var rect = new Rect(badgeX, badgeY, badgeW, 16);
            ctx.DrawRectangle(new SolidColorBrush(bgColor), null, rect, 2, 2);
            ctx.DrawText(text, new Point(
                rect.Left + (rect.Width - text.Width) / 2,
                rect.Top + (rect.Height - text.Height) / 2));
        }
    }
}
