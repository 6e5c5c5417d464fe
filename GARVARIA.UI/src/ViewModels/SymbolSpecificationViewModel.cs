/*
 * Builds the rows of a symbol's specification table as a flat list of SpecRow items that a view
 * can bind to, using flags and the extra columns to tell headers and data rows apart. The
 * constructor fills that list in one pass from the Symbol, then marks alternate rows. Plain values
 * come from the symbol itself, the volume rule from SymbolTradingRules, spread, commission and
 * margin terms from SymbolParametersCache, weekly sessions from SymbolSessionService and live
 * prices from MarketWatchPriceLookup. Many rows, such as the stops level, filling modes and swap
 * days, are fixed strings rather than read from any of these sources.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Trading.Symbols;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.ViewModels
{
    public sealed class SymbolSpecificationViewModel
    {
        /// <summary>
        /// Invariant culture keeps '.' as the decimal point in every number shown, whatever the
        /// user's locale.
        /// </summary>
        private static readonly CultureInfo Cult = CultureInfo.InvariantCulture;

        public SymbolSpecificationViewModel(Symbol s)
        {
            Title = "Specification";
            // For example, Name "EURUSD" with Description "Euro vs US Dollar" gives "EURUSD, Euro
            // vs US Dollar"; a null or blank description leaves just the name.
            Header = s.Name + (string.IsNullOrWhiteSpace(s.Description) ? "" : ", " + s.Description);
            Rows = new ObservableCollection<SpecRow>();

            // Header must be set before BuildRows, which puts it in the first row, and
            // ApplyAlternation must run after every row has been added, because it walks the
            // finished list.
            BuildRows(s);
            ApplyAlternation();
        }

        public string Title { get; }
        public string Header { get; }
        public ObservableCollection<SpecRow> Rows { get; }

        // =====================================================
        // BUILD
        // =====================================================
        private void BuildRows(Symbol s)
        {
            // root header
            Rows.Add(new SpecRow(Header, "", SpecIconKind.Enum, "")
            {
                IsSymbolHeader = true
            });

            AddRow("Sector", MapSector(s), SpecIconKind.Enum);
            AddRow("Industry", MapIndustry(s), SpecIconKind.Enum);
            AddRow("Digits", s.Digits.ToString(), SpecIconKind.Integer);
            AddRow("Contract size", FormatNumber(s.ContractSize), SpecIconKind.Fraction);
            AddRow("Spread", MapSpread(s), SpecIconKind.Integer);
            AddRow("Stops level", "0", SpecIconKind.Integer);
            AddRow("Margin currency", InferMarginCurrency(s), SpecIconKind.Text);
            AddRow("Profit currency", InferProfitCurrency(s), SpecIconKind.Text);
            AddRow("Calculation", MapCalculation(s), SpecIconKind.Enum);
            // The tick size with the symbol's digits, so 0.00001 shows in full for a 5-digit symbol;
            // the tick value is one tick of one lot (tick size times contract size), as Market Watch gives it.
            AddRow("Tick size", s.TickSize.ToString("F" + s.Digits, Cult), SpecIconKind.Fraction);
            // For example, tick size 0.00001 and contract size 100000 give 1; rounding to 8 places
            // clears floating-point noise, so FormatNumber prints "1" rather than a long fraction.
            AddRow("Tick value", FormatNumber(Math.Round(s.TickSize * s.ContractSize, 8)), SpecIconKind.Fraction);
            AddRow("Chart mode", "By bid price", SpecIconKind.Enum);
            AddRow("Trade", MapTrade(s), SpecIconKind.Enum);
            AddRow("Execution", MapExecution(s), SpecIconKind.Enum);
            AddRow("GTC mode", "Good till cancelled", SpecIconKind.Enum);
            AddRow("Filling", "Fill or Kill, Immediate or Cancel", SpecIconKind.Enum);
            AddRow("Expiration", "All", SpecIconKind.Enum);
            AddRow("Orders", "All", SpecIconKind.Enum);

            // volume (per-symbol rule)
            var vol = SymbolTradingRules.GetVolumeRule(s);
            // "0.########" drops trailing zeros and keeps at most 8 decimals, so 0.01 shows as
            // "0.01" and 100 as "100".
            AddRow("Minimal volume", vol.Min.ToString("0.########", Cult), SpecIconKind.Fraction);
            AddRow("Maximal volume", vol.Max.ToString("0.########", Cult), SpecIconKind.Fraction);
            AddRow("Volume step", vol.Step.ToString("0.########", Cult), SpecIconKind.Fraction);

            // swaps
            AddRow("Swap type", "In points", SpecIconKind.Enum);
            // The client's terms for the symbol carry no swap, so both sides show zero.
            AddRow("Swap long", "0", SpecIconKind.Fraction);
            AddRow("Swap short", "0", SpecIconKind.Fraction);

            // =========================
            // SECTION: Swap rates
            // =========================
            AddSection("Swap rates");
            // These day values are fixed text and are not read from the symbol or its terms.
            AddRow("Monday", "1", SpecIconKind.Calendar, "Swap rates");
            AddRow("Tuesday", "1", SpecIconKind.Calendar, "Swap rates");
            AddRow("Wednesday", "1", SpecIconKind.Calendar, "Swap rates");
            AddRow("Thursday", "1", SpecIconKind.Calendar, "Swap rates");
            AddRow("Friday", "3", SpecIconKind.Calendar, "Swap rates");

            // =========================
            // SECTION: Commissions
            // =========================
            AddSection("Commissions", "Instant by deal volume, in deals");
            // Terms may be null when the cache holds nothing for this Id; MapCommission,
            // FormatRate and FormatPerLot each handle that case.
            var terms = SymbolParametersCache.Instance.Get(s.Id);
            // The row label is the whole volume range, e.g. "0.01 - 100", so one commission line
            // covers every allowed volume.
            AddRow(vol.Min.ToString("0.########", Cult) + " - " + vol.Max.ToString("0.########", Cult),
                MapCommission(terms, InferProfitCurrency(s)), SpecIconKind.Fraction, "Commissions");

            // =========================
            // SECTION: Sessions
            // =========================
            AddSection("Sessions");
            AddColumnHeader("", "Quotes", "Trade");

            // The result is indexed 0 to 6 with Sunday first, so it must hold at least seven days
            // in the same order as dayNames.
            var sess = SymbolSessionService.BuildWeeklySessions(s);
            var dayNames = new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
            for (int d = 0; d < 7; d++)
            {
                var ds = sess[d];
                AddSessionRow(dayNames[d], ds.FormatQuotes(), ds.FormatTrade());
            }

            // =========================
            // SECTION: Margin rates
            // =========================
            AddSection("Margin rates: notional value");
            // Five captions: an empty name column, then rate and per-lot amount for initial
            // margin, then the same for maintenance, in the order AddMarginRow fills Value and
            // Col2 to Col4.
            AddColumnHeader4("", "Initial", "usd / lot", "Maintenance", "usd / lot");
            // Rates and amounts per lot from the client's margin terms at the live price: the ask
            // for a buy, the bid for a sell.
            var (bid, ask, _) = MarketWatchPriceLookup.GetPrices(s.Name, s.Id, s.Bid, s.Ask, s.Digits);
            // The maintenance columns go through the same helpers, so their percentage-or-fixed
            // choice also follows InitialMarginType.
            AddMarginRow("Market buy", FormatRate(terms, terms?.InitialMargin), FormatPerLot(terms, terms?.InitialMargin, ask, s.ContractSize),
                FormatRate(terms, terms?.MaintenanceMargin), FormatPerLot(terms, terms?.MaintenanceMargin, ask, s.ContractSize));
            AddMarginRow("Market sell", FormatRate(terms, terms?.InitialMargin), FormatPerLot(terms, terms?.InitialMargin, bid, s.ContractSize),
                FormatRate(terms, terms?.MaintenanceMargin), FormatPerLot(terms, terms?.MaintenanceMargin, bid, s.ContractSize));

        }

        // =====================================================
        // ADD METHODS
        // =====================================================
        private void AddRow(string name, string value, SpecIconKind icon, string section = "")
        {
            // Rows outside a named section keep an empty section.
            Rows.Add(new SpecRow(name, value, icon, section));
        }

        private void AddSection(string title, string? subtitle = null)
        {
            // The title serves as both the row name and its section; a null subtitle becomes an
            // empty Value.
            Rows.Add(new SpecRow(title, subtitle ?? "", SpecIconKind.None, title)
            {
                IsSectionHeader = true
            });
        }

        private void AddColumnHeader(string name, string c2, string c3)
        {
            // The first caption goes into Value and the second into Col2, over the quotes and trade
            // times that AddSessionRow puts there.
            Rows.Add(new SpecRow(name, c2, SpecIconKind.None, "")
            {
                IsColumnHeader = true,
                Col2 = c3
            });
        }

        /// <summary>
        /// Captions land in Value and Col2 to Col4, the same slots AddMarginRow fills with rates
        /// and amounts.
        /// </summary>
        private void AddColumnHeader4(string name, string c2, string c3, string c4, string c5)
        {
            Rows.Add(new SpecRow(name, c2, SpecIconKind.None, "")
            {
                IsColumnHeader = true,
                Col2 = c3,
                Col3 = c4,
                Col4 = c5
            });
        }

        private void AddSessionRow(string day, string quotes, string trade)
        {
            // Quotes go in Value and trade times in Col2, matching the "Quotes" and "Trade"
            // captions from AddColumnHeader, which go in Value and Col2 of the header row.
            Rows.Add(new SpecRow(day, quotes, SpecIconKind.Calendar, "Sessions")
            {
                Col2 = trade
            });
        }

        private void AddMarginRow(string name, string initial, string initialLot, string maint, string maintLot)
        {
            // Initial rate goes in Value, its per-lot amount in Col2, maintenance rate in Col3 and
            // its amount in Col4.
            Rows.Add(new SpecRow(name, initial, SpecIconKind.Fraction, "Margin rates: notional value")
            {
                Col2 = initialLot,
                Col3 = maint,
                Col4 = maintLot
            });
        }

        // =====================================================
        // ALTERNATING ROWS
        // =====================================================
        private void ApplyAlternation()
        {
            // Striping restarts after every header, so the first data row under each header is
            // never alternate.
            bool alt = false;

            foreach (var r in Rows)
            {
                // Example: header, A, B, C, section header, D gives A false, B true, C false, D
                // false.
                if (r.IsSymbolHeader || r.IsSectionHeader || r.IsColumnHeader)
                {
                    alt = false;
                    continue;
                }

                r.IsAlternate = alt;
                alt = !alt;
            }
        }

        // =====================================================
        // HELPERS
        // =====================================================
        private static string FormatNumber(double v)
        {
            // A value within 1e-9 of a whole number prints without decimals, e.g. 100000.0 gives
            // "100000"; anything else uses the shortest "G" form, e.g. 0.5 gives "0.5".
            return Math.Abs(v - Math.Round(v)) < 1e-9
                ? ((long)v).ToString(Cult)
                : v.ToString("G", Cult);
        }

        private static string MapCommission(BriveTra.Core.Models.Account.Parameters.SymbolParameters? terms, string currency)
        {
            // A missing value counts as 0, but a missing commission type falls to "None". Example:
            // PerLot with 3.5 and currency USD gives "3.5 USD per lot"; PercentOfTurnover with
            // 0.02 gives "0.02 % of turnover".
            var value = (terms?.CloseCommissionValue ?? 0).ToString("0.########", Cult);
            return terms?.CloseCommissionType switch
            {
                BriveTra.Core.Enums.EnCommissionType.PercentOfTurnover => value + " % of turnover",
                BriveTra.Core.Enums.EnCommissionType.PerLot => value + " " + currency + " per lot",
                BriveTra.Core.Enums.EnCommissionType.PerTrade => value + " " + currency + " per deal",
                _ => "None"
            };
        }

        /// <summary>
        /// A percentage margin shows as its rate (1 % gives 0.0100000); a fixed one as the amount.
        /// </summary>
        private static string FormatRate(BriveTra.Core.Models.Account.Parameters.SymbolParameters? terms, double? margin)
        {
            // No terms or no margin value shows "0". For a fixed margin, 1000 is shown as "1000".
            if (terms == null || margin == null) return "0";
            return terms.InitialMarginType == BriveTra.Core.Enums.EnInitialMarginType.Percentage
                ? (margin.Value / 100.0).ToString("0.0000000", Cult)
                : margin.Value.ToString("0.########", Cult);
        }

        private static string FormatPerLot(BriveTra.Core.Models.Account.Parameters.SymbolParameters? terms, double? margin, double price, double contractSize)
        {
            if (terms == null || margin == null) return "0";
            // A percentage margin is scaled by price and contract size: 1 % at price 1.1 with
            // contract 100000 gives 0.01 × 1.1 × 100000 = 1100, shown as "~1 100.00". A fixed
            // margin is shown as it stands.
            var perLot = terms.InitialMarginType == BriveTra.Core.Enums.EnInitialMarginType.Percentage
                ? margin.Value / 100.0 * price * contractSize
                : margin.Value;
            // The invariant culture's NumberFormat is read-only, so a writable clone is needed to
            // set a space as the thousands separator.
            var spaced = (NumberFormatInfo)Cult.NumberFormat.Clone();
            spaced.NumberGroupSeparator = " ";
            return "~" + perLot.ToString("#,0.00", spaced);
        }

        private static string MapSector(Symbol s)
        {
            // Checks run in order on the symbol name, ignoring case: gold or silver tokens give
            // "Basic Materials", oil tokens give "Energy", and every other symbol ends in
            // "Undefined".
            return ContainsAny(s, "XAU", "GOLD", "Gold")
                ? "Basic Materials"

                : ContainsAny(s, "XAG", "SILVER")
                    ? "Basic Materials"

                    : ContainsAny(s, "OIL", "WTI", "BRENT")
                        ? "Energy"

                        : s.CalculationType.ToString().Contains("CFD", StringComparison.OrdinalIgnoreCase)
                            ? "Undefined"

                            : "Undefined";
        }

        private static string MapIndustry(Symbol s)
        {
            // Gold tokens are tested before silver ones, so a name holding both is reported as
            // "Gold".
            return s.Name.Contains("XAU", StringComparison.OrdinalIgnoreCase) ||
                   s.Name.Contains("GOLD", StringComparison.OrdinalIgnoreCase)
                ? "Gold"

                : s.Name.Contains("XAG", StringComparison.OrdinalIgnoreCase) ||
                  s.Name.Contains("SILVER", StringComparison.OrdinalIgnoreCase)
                    ? "Silver"

                    : "Undefined";
        }

        private static string MapSpread(Symbol s)
        {
            // This reads the same cache entry that BuildRows fetches for commissions and margin;
            // with no entry the spread shows "0".
            var p = SymbolParametersCache.Instance.Get(s.Id);

            // Fixed and unknown types show the bare value; source-based types wrap it, e.g.
            // SourcePlus with 5 gives "source+ (5)".
            return p is null
                ? "0"
                : p.SpreadType switch
                {
                    BriveTra.Core.Enums.EnSpreadType.Fixed => p.SpreadValue.ToString(Cult),
                    BriveTra.Core.Enums.EnSpreadType.SourcePlus => $"source+ ({p.SpreadValue})",
                    BriveTra.Core.Enums.EnSpreadType.SourceMinus => $"source- ({p.SpreadValue})",
                    _ => p.SpreadValue.ToString(Cult)
                };
        }

        private static string MapCalculation(Symbol s)
        {
            // Any casing of the enum name "CFD" is shown as upper-case "CFD"; other calculation
            // types show their enum name unchanged.
            return s.CalculationType.ToString().Equals("CFD", StringComparison.OrdinalIgnoreCase)
                ? "CFD"
                : s.CalculationType.ToString();
        }

        private static string MapTrade(Symbol s)
        {
            // Enum names "Full" or "FullAccess", in any case, read as "Full access"; other modes
            // show their enum name.
            return s.TradeMode.ToString().Equals("Full", StringComparison.OrdinalIgnoreCase) ||
                   s.TradeMode.ToString().Equals("FullAccess", StringComparison.OrdinalIgnoreCase)
                ? "Full access"
                : s.TradeMode.ToString();
        }

        private static string MapExecution(Symbol s)
        {
            // Any casing of "Market" shows as "Market"; other order types show their enum name.
            return s.MarketOrderType.ToString().Equals("Market", StringComparison.OrdinalIgnoreCase)
                ? "Market"
                : s.MarketOrderType.ToString();
        }

        private static string InferMarginCurrency(Symbol s)
        {
            // The currency is taken from the name's suffix: "XAUUSD" gives "USD" and "EURJPY"
            // gives "JPY", while a name with none of the four suffixes falls back to "USD".
            var sym = s.Name.ToUpperInvariant();

            return sym.EndsWith("USD") ? "USD" :
                   sym.EndsWith("EUR") ? "EUR" :
                   sym.EndsWith("GBP") ? "GBP" :
                   sym.EndsWith("JPY") ? "JPY" :
                   "USD";
        }

        private static string InferProfitCurrency(Symbol s)
        {
            // Uses the same suffix rules as InferMarginCurrency, so both currency rows always show
            // the same value for a symbol.
            var sym = s.Name.ToUpperInvariant();

            return sym.EndsWith("USD") ? "USD" :
                   sym.EndsWith("EUR") ? "EUR" :
                   sym.EndsWith("GBP") ? "GBP" :
                   sym.EndsWith("JPY") ? "JPY" :
                   "USD";
        }

        private static bool ContainsAny(Symbol s, params string[] tokens)
        {
            // Matching ignores case and stops at the first token found; with no tokens the result
            // is false.
            var n = s.Name;
            foreach (var t in tokens)
                if (n.Contains(t, StringComparison.OrdinalIgnoreCase))
                    return true;

            return false;
        }
    }
}
