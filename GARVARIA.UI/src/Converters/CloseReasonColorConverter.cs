using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace GARVARIA.UI.Converters
{
    /// <summary>
    /// Multi-value converter that colors columns' text by comparing two price values.
    /// Expects 4 bindings: [0] Price (Close), [1] StopLoss, [2] TakeProfit,
    /// [3] Comment (e.g. "[sl 2.83]"). "Row" mode colors the whole row; columns mode colors only
    /// the cell when its value matches TP or SL. When the comment carries no indicator and the
    /// price equals both levels, the column side decides the color.
    /// </summary>
    public class CloseReasonColorConverter : IMultiValueConverter
    {
        /// <summary>Text color for the take-profit close reason.</summary>
        public string TakeProfitColor { get; set; } = "#1A1A1A";

        /// <summary>Text color for the stop-loss close reason.</summary>
        public string StopLossColor { get; set; } = "#1A1A1A";

        /// <summary>Default text color when neither TP nor SL applies.</summary>
        public string DefaultColor { get; set; } = "#7A828C";

        /// <summary>Text color for individual idle column showing TP value (dark green).</summary>
        public string TakeProfitIdleColor { get; set; } = "#2E8B2E";

        /// <summary>Text color for individual idle column showing SL value (dark red).</summary>
        public string StopLossIdleColor { get; set; } = "#C62828";

        /// <summary>Background highlight when TP is hit for an individual property ([tp] comment).</summary>
        public string TakeProfitBackgroundColor { get; set; } = "#7ED77E";

        /// <summary>Background highlight when SL is hit for an individual property ([sl] comment).</summary>
        public string StopLossBackgroundColor { get; set; } = "#F5A8AA";

        /// <summary>Background highlight when overall position TP is hit ([tp] comment, Row mode).</summary>
        public string RowProfitColor { get; set; } = "#C5E8C5";

        /// <summary>Background highlight when overall position SL is hit ([sl] comment, Row mode).</summary>
        public string RowLossColor { get; set; } = "#F2C5C8";

        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Missing bindings read as null, so fewer than four values degrade to idle colours
            // instead of throwing.
            var price = ToNullableDouble(values.Count > 0 ? values[0] : null);
            var stopLoss = ToNullableDouble(values.Count > 1 ? values[1] : null);
            var takeProfit = ToNullableDouble(values.Count > 2 ? values[2] : null);
            var comment = values.Count > 3 ? values[3]?.ToString() : null;
            var mode = parameter?.ToString();

            // Background modes are suffixed with "Bg" (e.g. "PriceBg"); the idle variants return a
            // transparent brush so the cell background does not change — only the text is colored.
            var isBg = mode is not null && mode.EndsWith("Bg", StringComparison.OrdinalIgnoreCase);
            // Strips the two-character "Bg" suffix, e.g. "SLBg" becomes "SL", so both modes share
            // the same TP/SL comparisons below.
            var baseMode = isBg ? mode![..^2] : mode;

            // Row mode compares the raw parameter, so "RowBg" is not treated as Row and falls
            // through to the column logic.
            if (string.Equals(mode, "Row", StringComparison.OrdinalIgnoreCase))
            {
                var (rowTpByComment, rowSlByComment) = ClassifyByComment(comment);
                // Price matching is only a fallback for rows whose comment names neither TP nor
                // SL.
                var rowHitByPrice = price.HasValue
                    && (takeProfit.HasValue || stopLoss.HasValue)
                    && !rowTpByComment
                    && !rowSlByComment
                    && (Matches(price.Value, takeProfit) || Matches(price.Value, stopLoss));

                // If the price equals both levels with no comment, TP is checked first and the row
                // shows the profit colour.
                var rowTpHit = rowTpByComment || (rowHitByPrice && Matches(price!.Value, takeProfit));
                var rowSlHit = rowSlByComment || (rowHitByPrice && Matches(price!.Value, stopLoss));

                if (rowTpHit)
                    return new SolidColorBrush(Color.Parse(RowProfitColor));

                if (rowSlHit)
                    return new SolidColorBrush(Color.Parse(RowLossColor));

                return Brushes.Transparent;
            }

            var (tpByComment, slByComment) = ClassifyByComment(comment);

            // The [tp]/[sl] comment is the source of truth. Colour (or background) the cell using
            // the comment alone when it is annotated; only fall back to the price comparison when
            // the comment carries no indicator.
            if (tpByComment || slByComment)
            {
                if (string.Equals(baseMode, "TP", StringComparison.OrdinalIgnoreCase) && tpByComment)
                {
                    return isBg
                        ? new SolidColorBrush(Color.Parse(TakeProfitBackgroundColor))
                        : new SolidColorBrush(Color.Parse(TakeProfitColor));
                }

                if (string.Equals(baseMode, "SL", StringComparison.OrdinalIgnoreCase) && slByComment)
                {
                    return isBg
                        ? new SolidColorBrush(Color.Parse(StopLossBackgroundColor))
                        : new SolidColorBrush(Color.Parse(StopLossColor));
                }

                // The comment names the other side, so this column stays idle even if its price
                // happens to match.
                return isBg ? Brushes.Transparent : IdleForeground(baseMode);
            }

            if (!price.HasValue)
                return isBg ? Brushes.Transparent : IdleForeground(baseMode);

            var effectiveTakeProfit = takeProfit;
            var effectiveStopLoss = stopLoss;

            var tpMatchesPrice = effectiveTakeProfit.HasValue
                             && Matches(price.Value, effectiveTakeProfit);
            var slMatchesPrice = effectiveStopLoss.HasValue
                             && Matches(price.Value, effectiveStopLoss);

            // With equal TP and SL levels the price cannot tell which was hit, so each column
            // claims only its own side. This comparison is case-sensitive, unlike the mode checks
            // around it.
            if (tpMatchesPrice && slMatchesPrice)
            {
                tpMatchesPrice = baseMode == "TP";
                slMatchesPrice = baseMode == "SL";
            }

            // TP column coloring from price comparison (no comment indicator)
            if (string.Equals(baseMode, "TP", StringComparison.OrdinalIgnoreCase) && tpMatchesPrice)
            {
                return isBg
                    ? new SolidColorBrush(Color.Parse(TakeProfitBackgroundColor))
                    : new SolidColorBrush(Color.Parse(TakeProfitColor));
            }

            // SL column coloring from price comparison (no comment indicator)
            if (string.Equals(baseMode, "SL", StringComparison.OrdinalIgnoreCase) && slMatchesPrice)
            {
                return isBg
                    ? new SolidColorBrush(Color.Parse(StopLossBackgroundColor))
                    : new SolidColorBrush(Color.Parse(StopLossColor));
            }

            // Idle state - showing current TP or SL value
            return isBg ? Brushes.Transparent : IdleForeground(baseMode);
        }

        /// <summary>
        /// Anything other than "TP" or "SL", including null, gets the default grey.
        /// </summary>
        private IBrush IdleForeground(string? effectiveSide)
        {
            if (string.Equals(effectiveSide, "TP", StringComparison.OrdinalIgnoreCase))
                return new SolidColorBrush(Color.Parse(TakeProfitIdleColor));
            if (string.Equals(effectiveSide, "SL", StringComparison.OrdinalIgnoreCase))
                return new SolidColorBrush(Color.Parse(StopLossIdleColor));
            return new SolidColorBrush(Color.Parse(DefaultColor));
        }

        /// <summary>
        /// Parses the Comment annotation ("[sl 2.83]", "[tp 3.24]", or just "[sl]"/"[tp]") and
        /// reports whether it indicates a take-profit (TP) or stop-loss (SL) hit. Price equality
        /// alone cannot tell the two apart when TakeProfit and StopLoss share the same value, so
        /// the comment is used as the source of truth.
        /// </summary>
        private static (bool tp, bool sl) ClassifyByComment(string? comment)
        {
            if (string.IsNullOrWhiteSpace(comment))
                return (false, false);

            // Lower-casing once lets every token test below be a plain ordinal Contains.
            var lower = comment.ToLowerInvariant();
            var tp = lower.Contains("[tp]") || lower.Contains("take profit")
                     || lower.Contains("takeprofit") || lower.Contains("t/p")
                     || HasWord(lower, "tp");
            var sl = lower.Contains("[sl]") || lower.Contains("stop loss")
                     || lower.Contains("stoploss") || lower.Contains("s/l")
                     || HasWord(lower, "sl");

            // Ambiguous comment containing both tokens — defer to the price comparison.
            if (tp && sl)
                return (false, false);

            return (tp, sl);
        }

        /// <summary>
        /// Whole-word match: "tp" counts in "[tp 3.24]" but not in "http", since the neighbours
        /// must not be letters or digits.
        /// </summary>
        private static bool HasWord(string text, string word)
        {
            var index = 0;
            while ((index = text.IndexOf(word, index, StringComparison.Ordinal)) >= 0)
            {
                var before = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
                var end = index + word.Length;
                var after = end >= text.Length || !char.IsLetterOrDigit(text[end]);
                if (before && after)
                    return true;
                // Resumes past the rejected hit; tokens here have no self-overlap, so no match is
                // skipped.
                index = end;
            }
            return false;
        }

        private const double RelativeTolerance = 0.0001;

        private const double MinimumTolerance = 1e-05;

        /// <summary>
        /// Zero or negative targets never match, so an unset level stored as 0 is not treated as
        /// hit. Tolerance is relative with a floor: at price 2.83 it is max(0.000283, 0.00001) =
        /// 0.000283.
        /// </summary>
        private static bool Matches(double value, double? target) =>
            target.HasValue && target.Value > 0d
            && Math.Abs(value - target.Value) <= Math.Max(Math.Abs(value) * RelativeTolerance, MinimumTolerance);

        /// <summary>
        /// Strings are parsed with the invariant culture, so "2.83" works but a comma decimal does
        /// not; unparseable input yields null.
        /// </summary>
        private static double? ToNullableDouble(object? value)
        {
            if (value is null) return null;
            return value switch
            {
                double d => d,
                float f => (double)f,
                decimal dec => (double)dec,
                int i => i,
                long l => l,
                _ => double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : null
            };
        }
    }
}
