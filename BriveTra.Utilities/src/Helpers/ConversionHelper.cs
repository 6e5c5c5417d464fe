using BriveTra.Core.Enums;

namespace BriveTra.Utilities.Helpers
{
    /// <summary>
    /// Provides helper methods for numeric, trade, currency, time, and formatting conversions.
    /// </summary>
    public static class ConversionHelper
    {
        /// <summary>
        /// Converts pips to price using the specified number of decimal digits.
        /// </summary>
        /// <param name="pips">Number of pips to convert.</param>
        /// <param name="digits">Number of decimal digits used by the symbol.</param>
        /// <returns>Converted price value.</returns>
        public static double PipsToPrice(int pips, int digits)
        {
            // Here a pip is one unit of the last decimal digit: 25 pips at 5 digits is 0.00025.
            return pips * Math.Pow(10, -digits);
        }

        /// <summary>
        /// Converts price to pips using the specified number of decimal digits.
        /// </summary>
        /// <param name="price">Price value to convert.</param>
        /// <param name="digits">Number of decimal digits used by the symbol.</param>
        /// <returns>Converted pip value.</returns>
        public static int PriceToPips(double price, int digits)
        {
            // The cast truncates toward zero instead of rounding, so 12.7 scaled units become 12
            // and -12.7 become -12. A product a hair below a whole number, from binary rounding,
            // drops one pip.
            return (int)(price * Math.Pow(10, digits));
        }

        /// <summary>
        /// Converts points to price using the specified number of decimal digits.
        /// </summary>
        /// <param name="points">Number of points to convert.</param>
        /// <param name="digits">Number of decimal digits used by the symbol.</param>
        /// <returns>Converted price value.</returns>
        public static double PointsToPrice(double points, int digits)
        {
            // Unlike the pip versions, fractional points are kept.
            return points * Math.Pow(10, -digits);
        }

        /// <summary>
        /// Converts price to points using the specified number of decimal digits.
        /// </summary>
        /// <param name="price">Price value to convert.</param>
        /// <param name="digits">Number of decimal digits used by the symbol.</param>
        /// <returns>Converted points value.</returns>
        public static double PriceToPoints(double price, int digits)
        {
            return price * Math.Pow(10, digits);
        }

        /// <summary>
        /// Converts lot amount to units using contract size.
        /// </summary>
        /// <param name="lots">Lot amount.</param>
        /// <param name="contractSize">Contract size.</param>
        /// <returns>Converted units value.</returns>
        public static double LotsToUnits(double lots, double contractSize)
        {
            return lots * contractSize;
        }

        /// <summary>
        /// Converts units to lot amount using contract size.
        /// </summary>
        /// <param name="units">Units amount.</param>
        /// <param name="contractSize">Contract size.</param>
        /// <returns>Converted lot value.</returns>
        public static double UnitsToLots(double units, double contractSize)
        {
            // A zero contract size yields 0 lots rather than infinity.
            if (contractSize == 0) return 0;
            return units / contractSize;
        }

        /// <summary>
        /// Calculates spread in pips using bid and ask prices.
        /// </summary>
        /// <param name="bid">Bid price.</param>
        /// <param name="ask">Ask price.</param>
        /// <param name="digits">Number of decimal digits used by the symbol.</param>
        /// <returns>Spread in pips.</returns>
        public static double CalculateSpreadInPips(double bid, double ask, int digits)
        {
            // Bid 1.10000 and ask 1.10025 at 5 digits give 25. Not clamped: a bid above the ask
            // gives a negative spread.
            return (ask - bid) * Math.Pow(10, digits);
        }

        /// <summary>
        /// Calculates spread in price units from spread pips.
        /// </summary>
        /// <param name="spreadPips">Spread value in pips.</param>
        /// <param name="digits">Number of decimal digits used by the symbol.</param>
        /// <returns>Spread in price units.</returns>
        public static double CalculateSpreadInPrice(int spreadPips, int digits)
        {
            return PipsToPrice(spreadPips, digits);
        }

        /// <summary>
        /// Converts an order side enum to its integer representation.
        /// </summary>
        /// <param name="side">Order side enum value.</param>
        /// <returns>Integer representation of the order side.</returns>
        public static int OrderSideToInt(EnSideType side)
        {
            return (int)side;
        }

        /// <summary>
        /// Converts an integer value to an order side enum.
        /// </summary>
        /// <param name="value">Integer order side value.</param>
        /// <returns>Corresponding order side enum value.</returns>
        /// <exception cref="ArgumentException">Thrown when the integer value is not valid.</exception>
        public static EnSideType IntToOrderSide(int value)
        {
            // Here Sell is -1 and Buy is 1, regardless of the enum's numeric values.
            // OrderSideToInt returns the underlying value, so the two round-trip only while those
            // values match. Zero and any other value throw.
            return value switch {
                -1 => EnSideType.Sell,
                1 => EnSideType.Buy,
                _ => throw new ArgumentException($"Invalid order side value: {value}")
            };
        }

        /// <summary>
        /// Determines whether the specified order side represents a buy order.
        /// </summary>
        /// <param name="side">Order side value to evaluate.</param>
        /// <returns><see langword="true"/> when side is buy.</returns>
        public static bool IsBuy(EnSideType side)
        {
            return side == EnSideType.Buy;
        }

        /// <summary>
        /// Determines whether the specified order side represents a sell order.
        /// </summary>
        /// <param name="side">Order side value to evaluate.</param>
        /// <returns><see langword="true"/> when side is sell.</returns>
        public static bool IsSell(EnSideType side)
        {
            return side == EnSideType.Sell;
        }

        /// <summary>
        /// Inverts the trading side.
        /// </summary>
        /// <param name="side">Original order side.</param>
        /// <returns>Opposite order side.</returns>
        public static EnSideType InvertSide(EnSideType side)
        {
            // Any side other than Buy becomes Buy.
            return side == EnSideType.Buy ? EnSideType.Sell : EnSideType.Buy;
        }

        /// <summary>
        /// Converts an amount to currency based on calculation type.
        /// </summary>
        /// <param name="amount">Amount to convert.</param>
        /// <param name="exchangeRate">Exchange rate.</param>
        /// <param name="calculationType">Conversion formula to use.</param>
        /// <returns>Converted amount.</returns>
        public static double ConvertCurrency(double amount, double exchangeRate, EnReferenceSymbolCalculationType calculationType)
        {
            // A zero rate returns 0 for every formula rather than dividing by zero.
            if (exchangeRate == 0) return 0;

            // Unknown calculation types fall back to division. 1000 at rate 1.25 gives 1250 when
            // multiplicative and 800 when divisive.
            return calculationType switch {
                EnReferenceSymbolCalculationType.Multiplication => amount * exchangeRate,
                EnReferenceSymbolCalculationType.Division => amount / exchangeRate,
                _ => amount / exchangeRate
            };
        }

        /// <summary>
        /// Calculates currency conversion rate from a price value.
        /// </summary>
        /// <param name="price">Reference price.</param>
        /// <param name="calculationType">Conversion formula to use.</param>
        /// <returns>Resolved conversion rate.</returns>
        public static double CalculateConversionRate(double price, EnReferenceSymbolCalculationType calculationType)
        {
            // Non-multiplicative types get the reciprocal: price 1.25 gives 0.8. A zero price
            // gives 0 rather than infinity.
            return calculationType switch {
                EnReferenceSymbolCalculationType.Multiplication => price,
                _ => price != 0 ? 1 / price : 0
            };
        }

        /// <summary>
        /// Formats a price value using the specified decimal precision.
        /// </summary>
        /// <param name="price">Price value to format.</param>
        /// <param name="digits">Decimal digit count.</param>
        /// <returns>Formatted price string.</returns>
        public static string FormatPrice(double price, int digits)
        {
            // Rounds to the given digits and uses the current culture's decimal separator: 1.23456
            // at 2 digits prints as 1.23 under a dot-separator culture.
            return price.ToString($"F{digits}");
        }

        /// <summary>
        /// Formats a volume value using the specified decimal precision.
        /// </summary>
        /// <param name="volume">Volume value to format.</param>
        /// <param name="doubles">Decimal digit count.</param>
        /// <returns>Formatted volume string.</returns>
        public static string FormatVolume(double volume, int doubles = 2)
        {
            return volume.ToString($"F{doubles}");
        }

        /// <summary>
        /// Formats a currency value using the specified symbol and precision.
        /// </summary>
        /// <param name="amount">Amount to format.</param>
        /// <param name="currencySymbol">Currency display symbol.</param>
        /// <param name="doubles">Decimal digit count.</param>
        /// <returns>Formatted currency string.</returns>
        public static string FormatCurrency(double amount, string currencySymbol = "$", int doubles = 2)
        {
            // The symbol is prefixed with no space and the sign follows it: -12.5 prints as
            // $-12.50.
            return string.Format("{0}{1:F" + doubles + "}", currencySymbol, amount);
        }

        /// <summary>
        /// Formats a percentage value using the specified decimal precision.
        /// </summary>
        /// <param name="percentage">Percentage value to format.</param>
        /// <param name="doubles">Decimal digit count.</param>
        /// <returns>Formatted percentage string.</returns>
        public static string FormatPercentage(double percentage, int doubles = 2)
        {
            // The value is printed as given, not scaled by 100: 0.5 gives 0.50%.
            return string.Format("{0:F" + doubles + "}%", percentage);
        }

        /// <summary>
        /// Parses a string to price value, returning zero when parsing fails.
        /// </summary>
        /// <param name="priceString">Price string to parse.</param>
        /// <returns>Parsed price value, or 0 when invalid.</returns>
        public static double ParsePrice(string priceString)
        {
            // Parses with the current culture. A failed parse, a null input and a real zero all
            // return 0; use TryParsePrice to tell them apart.
            return double.TryParse(priceString, out var price) ? price : 0;
        }

        /// <summary>
        /// Parses a string to volume value, returning zero when parsing fails.
        /// </summary>
        /// <param name="volumeString">Volume string to parse.</param>
        /// <returns>Parsed volume value, or 0 when invalid.</returns>
        public static double ParseVolume(string volumeString)
        {
            return double.TryParse(volumeString, out var volume) ? volume : 0;
        }

        /// <summary>
        /// Attempts to parse a price string into a double value.
        /// </summary>
        /// <param name="priceString">Price string to parse.</param>
        /// <param name="price">Parsed value output.</param>
        /// <returns><see langword="true"/> when parsing succeeds.</returns>
        public static bool TryParsePrice(string priceString, out double price)
        {
            return double.TryParse(priceString, out price);
        }

        /// <summary>
        /// Attempts to parse a volume string into a double value.
        /// </summary>
        /// <param name="volumeString">Volume string to parse.</param>
        /// <param name="volume">Parsed value output.</param>
        /// <returns><see langword="true"/> when parsing succeeds.</returns>
        public static bool TryParseVolume(string volumeString, out double volume)
        {
            return double.TryParse(volumeString, out volume);
        }

        /// <summary>
        /// Converts a date-time value to Unix timestamp in seconds.
        /// </summary>
        /// <param name="dateTime">Date-time value to convert.</param>
        /// <returns>Unix timestamp in seconds.</returns>
        public static long DateTimeToUnixTimestamp(DateTime dateTime)
        {
            // ToUniversalTime treats an Unspecified kind as local time. The UTC-kind value then
            // converts to a DateTimeOffset with zero offset.
            var utcTime = dateTime.Kind == DateTimeKind.Utc ? dateTime : dateTime.ToUniversalTime();
            return ((DateTimeOffset)utcTime).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Converts a date-time value to Unix timestamp in milliseconds.
        /// </summary>
        /// <param name="dateTime">Date-time value to convert.</param>
        /// <returns>Unix timestamp in milliseconds.</returns>
        public static long DateTimeToUnixTimestampMilliseconds(DateTime dateTime)
        {
            var utcTime = dateTime.Kind == DateTimeKind.Utc ? dateTime : dateTime.ToUniversalTime();
            return ((DateTimeOffset)utcTime).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Converts a Unix timestamp in seconds to local date-time.
        /// </summary>
        /// <param name="timestamp">Unix timestamp in seconds.</param>
        /// <returns>Converted local date-time value.</returns>
        public static DateTime UnixTimestampToDateTime(long timestamp)
        {
            // LocalDateTime shifts the UTC instant to the local zone and returns it with Kind
            // Local.
            return DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;
        }

        /// <summary>
        /// Converts a Unix timestamp in milliseconds to local date-time.
        /// </summary>
        /// <param name="timestamp">Unix timestamp in milliseconds.</param>
        /// <returns>Converted local date-time value.</returns>
        public static DateTime UnixTimestampMillisecondsToDateTime(long timestamp)
        {
            // As above: the local reading, with Kind Local.
            return DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime;
        }

        /// <summary>
        /// Converts a time span to a compact human-readable string.
        /// </summary>
        /// <param name="timeSpan">Time span to convert.</param>
        /// <returns>Formatted time span string.</returns>
        public static string TimeSpanToString(TimeSpan timeSpan)
        {
            // Only the two largest units are shown and the rest are dropped: 1 day 3 h 20 min
            // gives 1d 3h. Under a minute, fractional seconds are dropped.
            if (timeSpan.TotalDays >= 1) {
                return $"{(int)timeSpan.TotalDays}d {timeSpan.Hours}h";
            } else if (timeSpan.TotalHours >= 1) {
                return $"{(int)timeSpan.TotalHours}h {timeSpan.Minutes}m";
            } else if (timeSpan.TotalMinutes >= 1) {
                return $"{(int)timeSpan.TotalMinutes}m {timeSpan.Seconds}s";
            } else {
                return $"{timeSpan.Seconds}s";
            }
        }

        /// <summary>
        /// Converts bytes to megabytes.
        /// </summary>
        /// <param name="bytes">Byte count.</param>
        /// <returns>Value in megabytes.</returns>
        public static double BytesToMegabytes(long bytes)
        {
            // Uses 1024-based units, rounded to two decimals: 1,572,864 bytes gives 1.5.
            return Math.Round(bytes / 1024.0 / 1024.0, 2);
        }

        /// <summary>
        /// Converts bytes to kilobytes.
        /// </summary>
        /// <param name="bytes">Byte count.</param>
        /// <returns>Value in kilobytes.</returns>
        public static double BytesToKilobytes(long bytes)
        {
            return Math.Round(bytes / 1024.0, 2);
        }

        /// <summary>
        /// Converts megabytes to bytes.
        /// </summary>
        /// <param name="megabytes">Megabyte count.</param>
        /// <returns>Value in bytes.</returns>
        public static long MegabytesToBytes(double megabytes)
        {
            // The cast truncates any fractional byte: 1.5 gives 1,572,864.
            return (long)(megabytes * 1024 * 1024);
        }

        /// <summary>
        /// Converts kilobytes to bytes.
        /// </summary>
        /// <param name="kilobytes">Kilobyte count.</param>
        /// <returns>Value in bytes.</returns>
        public static long KilobytesToBytes(double kilobytes)
        {
            return (long)(kilobytes * 1024);
        }

        /// <summary>
        /// Converts a boolean value to a yes/no string.
        /// </summary>
        /// <param name="value">Boolean value to convert.</param>
        /// <returns>"Yes" when true; otherwise "No".</returns>
        public static string BoolToYesNo(bool value)
        {
            return value ? "Yes" : "No";
        }

        /// <summary>
        /// Converts a boolean value to an on/off string.
        /// </summary>
        /// <param name="value">Boolean value to convert.</param>
        /// <returns>"On" when true; otherwise "Off".</returns>
        public static string BoolToOnOff(bool value)
        {
            return value ? "On" : "Off";
        }

        /// <summary>
        /// Converts a boolean value to an enabled/disabled string.
        /// </summary>
        /// <param name="value">Boolean value to convert.</param>
        /// <returns>"Enabled" when true; otherwise "Disabled".</returns>
        public static string BoolToEnabledDisabled(bool value)
        {
            return value ? "Enabled" : "Disabled";
        }

        /// <summary>
        /// Converts a yes/no string to boolean.
        /// </summary>
        /// <param name="value">Input string value.</param>
        /// <returns><see langword="true"/> when input equals "Yes".</returns>
        public static bool YesNoToBool(string value)
        {
            // Null gives false. Surrounding whitespace and letter case are ignored, and any other
            // text, such as true, gives false.
            return value?.Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase) ?? false;
        }

        /// <summary>
        /// Converts an on/off string to boolean.
        /// </summary>
        /// <param name="value">Input string value.</param>
        /// <returns><see langword="true"/> when input equals "On".</returns>
        public static bool OnOffToBool(string value)
        {
            return value?.Trim().Equals("On", StringComparison.OrdinalIgnoreCase) ?? false;
        }

        /// <summary>
        /// Converts an enabled/disabled string to boolean.
        /// </summary>
        /// <param name="value">Input string value.</param>
        /// <returns><see langword="true"/> when input equals "Enabled".</returns>
        public static bool EnabledDisabledToBool(string value)
        {
            return value?.Trim().Equals("Enabled", StringComparison.OrdinalIgnoreCase) ?? false;
        }
    }
}
