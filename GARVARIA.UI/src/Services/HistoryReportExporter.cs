/*
 * Turns the trade history held by a HistoryViewModel into a downloadable statement, either as XLSX
 * bytes or as an HTML string. Both builders first force a company catalog refresh, then resolve
 * branding strings through ResolveReportBranding and run ComputeStatistics once, so every KPI
 * card, totals row, results grid and equity chart reads the same HistoryStats instance. The XLSX
 * path writes a single worksheet top to bottom, passing one row cursor by ref through the
 * Append*Sheet helpers so that call order equals row order. The HTML path fills placeholders in a
 * template file found beside the app or, when none is readable, assembles a page with the embedded
 * stylesheet. Sections for deals, orders, SL/TP changes and transactions are skipped when their
 * collections are empty, and parts that need live account data are skipped when the view model has
 * no Parent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ClosedXML.Excel.Drawings;
using ClosedXML.Excel;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Models;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.ViewModels;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Infrastructure.Session;

namespace GARVARIA.UI.Services
{
    /// <summary>
    /// Builds a professional, brand-aware statement from the loaded trade history.
    /// Two output formats share the same dataset and statistics:
    ///   • XLSX — single-sheet workbook with branded headers, banded rows, and
    ///                end-of-report statistics summary.
    ///   • HTML — single file with embedded CSS (or the HTML template shipped
    ///                with the app); opens in any browser, prints cleanly to PDF.
    /// Brand strings (name, company, website, support email, phone, logo, copyright)
    /// come from the signed-in company and the company catalog, with app branding as
    /// fallback; the server name comes from the live session.
    /// </summary>
    public static class HistoryReportExporter
    {
        /// <summary>
        /// Returns only a file stem with no extension, shaped account.company.date. For example
        /// account 12345 with a signed-in company of "North/East Markets" gives "12345.north_east
        /// markets." followed by today's day, month and year, because spaces survive and only
        /// characters the platform rejects in file names are swapped out.
        /// </summary>
        public static String SuggestFileName(HistoryReportSection section)
        {
            // AccountId is rendered with its default ToString, so the stem shows the identifier
            // exactly as the session holds it, with no padding or formatting.
            var account = SessionContextManager.Instance.AccountId.ToString();

            // File stem: "<account>.<company>.<dd.MM.yyyy>". Company is the signed-in
            // licensee name when available, otherwise the brand.
            var company = AuthenticationService.Instance.CompanyName;
            // A null, empty or whitespace-only signed-in name falls back to the brand display
            // name, so the middle segment comes from app branding whenever the licensee name is
            // blank.
            if (string.IsNullOrWhiteSpace(company))
            {
                company = Brand.DisplayName;
            }

            // Trimming before lowercasing keeps stray leading or trailing spaces out of the stem,
            // and ToLowerInvariant makes the result the same on every user culture.
            company = company.Trim().ToLowerInvariant();
            // Each invalid character is replaced with an underscore in turn. The set comes from
            // the running platform, so the same company name may be rewritten differently on
            // another operating system.
            foreach (var bad in Path.GetInvalidFileNameChars())
            {
                company = company.Replace(bad, '_');
            }

            // The dots in this custom pattern are literal separators and the value comes from the
            // local clock, so the date follows the user's time zone rather than UTC.
            var date   = DateTime.Now.ToString("dd.MM.yyyy");
            // Segments are joined with dots, so a company name that itself contains dots adds
            // extra dot-separated pieces to the stem.
            return $"{account}.{company}.{date}";
        }

        // ============================================================
        // XLSX
        // ============================================================
        private const String Brand_Blue    = "3D7DFF";
        /// <summary>
        /// Colour constants hold six hex digits without a leading '#'; every use prepends '#'
        /// before calling XLColor.FromHtml, so a constant written with its own '#' would end up
        /// doubled.
        /// </summary>
        private const String Brand_DarkBg  = "1D2433";
        private const string Brand_HeaderBg = "EEF1F8";
        private const String Brand_AltRow  = "F8FAFD";
        /// <summary>
        /// Positive and negative colours are chosen throughout the worksheet by comparing a value
        /// with zero, and zero is counted as positive, so a break-even figure shows green.
        /// </summary>
        private const String Brand_Pos     = "1F9D55";
        private const String Brand_Neg     = "C0392B";
        /// <summary>
        /// Background fills for the Take Profit and Stop Loss cells of a closed position when
        /// ClassifyClose reports that the close price matched that level.
        /// </summary>
        private const String Brand_TpBg    = "E1F5DC";
        private const String Brand_SlBg    = "FBE2E2";
        private const String Brand_Muted   = "6E7686";

        /// <summary>
        /// Builds the whole workbook in memory: the catalog refresh and logo download are awaited
        /// first, the sheet is then written row by row, and the saved workbook is returned as a
        /// byte array for the caller to store.
        /// </summary>
        public static async Task<Byte[]> BuildXlsxAsync(HistoryReportSection section, HistoryViewModel vm)
        {
            // The refresh has to run before ResolveReportBranding so the catalog lookup sees
            // current company entries; any failure inside it is swallowed, leaving whatever the
            // repository already held.
            await RefreshCompaniesFromLicenseApiAsync().ConfigureAwait(false);

            // Brand and contact details from the company catalog, with app branding as fallback.
            var reportBranding = ResolveReportBranding();
            var account = SessionContextManager.Instance.AccountId.ToString();
            // Generation time uses the local clock and a year-first pattern with minutes, unlike
            // the day-first date used in SuggestFileName.
            var generated = DateTime.Now.ToString("yyyy.MM.dd HH:mm");
            // The currency label is fixed text used only for display; no amount anywhere in the
            // report is converted.
            var currency = "USD";

            // Statistics are computed once here and passed to the KPI banner, the positions totals
            // row and the results block, so all three show the same figures.
            var stats = ComputeStatistics(vm);
            // Whatever bytes come back are handed to TryEmbedLogo, which skips null or empty
            // arrays, so an absent logo just leaves the title strip plain.
            var logoBytes = await BrandImageDownloader.GetBytesAsync(reportBranding.LogoUrl).ConfigureAwait(false);

            // The workbook is disposed when the method returns, which is after SaveAs has written
            // it into the memory stream.
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Trade History");
            // Gridlines are hidden so that only the explicit fills, merged strips and hair borders
            // outline the report.
            ws.ShowGridLines = false;
            // Setting the style on the whole worksheet gives every cell this font and size unless
            // a range overrides it later.
            ws.Style.Font.FontName = "Segoe UI";
            ws.Style.Font.FontSize = 9;

            // Fourteen columns equals the width of the closed positions header, so every merged
            // strip spans exactly that table; the identity rows, KPI cards and results pairs all
            // divide this number to lay themselves out.
            var maxCols = 14;
            // row is the single cursor shared by every helper: each one starts writing at it and
            // advances it by ref, so the order of the calls below is the order of blocks in the
            // sheet.
            var row = 1;

            // ---- Title strip ----
            var titleRange = ws.Range(row, 1, row, maxCols);
            // The range is merged before its value and style are set, so the title text appears
            // once, centred across all fourteen columns.
            titleRange.Merge();
            titleRange.Value = "TRADE HISTORY REPORT";
            titleRange.Style.Font.Bold = true;
            titleRange.Style.Font.FontSize = 31;
            titleRange.Style.Font.FontColor = XLColor.White;
            titleRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#" + Brand_Blue);
            titleRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // Row height is in points; 146.25 points is about 195 pixels at 96 DPI, which holds
            // the logo that TryEmbedLogo places 8 pixels down and sizes 182 pixels tall.
            ws.Row(row).Height = 146.25;

            // The logo is added while the cursor still points at the title row, because
            // TryEmbedLogo anchors the picture to that row.
            TryEmbedLogo(ws, row, logoBytes);
            row++;

            // ---- Brand subtitle strip (contact details) ----
            var brandStrip = ws.Range(row, 1, row, maxCols);
            brandStrip.Merge();
            // The strip always starts with the brand name, and the company name is added only when
            // it differs ignoring case, so the same name is not printed twice.
            var stripParts = new List<string> { reportBranding.BrandName };
            if (!String.Equals(reportBranding.BrandName, reportBranding.CompanyName, StringComparison.OrdinalIgnoreCase))
            {
                stripParts.Add(reportBranding.CompanyName);
            }

            // Blank contact fields are left out rather than joined as empty items, so the
            // separator never appears twice in a row.
            if (!String.IsNullOrWhiteSpace(reportBranding.Website)) stripParts.Add(reportBranding.Website);
            if (!String.IsNullOrWhiteSpace(reportBranding.SupportEmail))    stripParts.Add(reportBranding.SupportEmail);
            if (!String.IsNullOrWhiteSpace(reportBranding.ContactNumber)) stripParts.Add(reportBranding.ContactNumber);
            brandStrip.Value = String.Join("  ·  ", stripParts);
            brandStrip.Style.Font.FontSize = 10;
            brandStrip.Style.Font.Bold = true;
            brandStrip.Style.Font.FontColor = XLColor.White;
            brandStrip.Style.Fill.BackgroundColor = XLColor.FromHtml("#5A95FF");
            brandStrip.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            brandStrip.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ws.Row(row).Height = 30;
            // Advancing by two leaves one empty spacer row between the contact strip and the
            // identity table.
            row += 2;

            // ---- Identity table (MT5-style) ----
            AppendIdentityRow(ws, ref row, "Name:", "Account #" + account,
                "Company:", reportBranding.CompanyName, maxCols);
            // Only the account, currency and server name come from data; the "real, Hedge" mode
            // text is fixed in the string.
            AppendIdentityRow(ws, ref row, "Account:", $"{account} ({currency}, {reportBranding.ServerName}, real, Hedge)",
                "Date:", generated, maxCols);
            row++;

            // ---- KPI banner ----
            AppendKpiBanner(ws, ref row, stats, currency, maxCols);
            row++;

            // ---- Closed Positions ----
            AppendSectionTitle(ws, ref row, "Closed Positions", $"{vm.PositionsItems.Count} trades", maxCols);
            // The positions block is written even with no trades; in that case it shows the header
            // row and a TOTALS row of zeros from the default statistics.
            AppendPositionsSheet(ws, ref row, vm, stats);
            row++;

            // ---- Deals ----
            if (vm.DealsItems.Count > 0)
            {
                // The subtitle shows the collection count; this block and the three that follow
                // are left out entirely when their collection is empty, so no empty header rows
                // appear.
                AppendSectionTitle(ws, ref row, "Deals", $"{vm.DealsItems.Count} executions", maxCols);
                AppendDealsSheet(ws, ref row, vm);
                row++;
            }

            // ---- Orders ----
            if (vm.OrdersItems.Count > 0)
            {
                AppendSectionTitle(ws, ref row, "Orders", $"{vm.OrdersItems.Count} entries", maxCols);
                AppendOrdersSheet(ws, ref row, vm);
                row++;
            }

            // ---- SL/TP Changes ----
            if (vm.SLTPItems.Count > 0)
            {
                AppendSectionTitle(ws, ref row, "SL / TP Changes", $"{vm.SLTPItems.Count} entries", maxCols);
                AppendSltpSheet(ws, ref row, vm);
                row++;
            }

            // ---- Transactions ----
            if (vm.TransactionsItems.Count > 0)
            {
                AppendSectionTitle(ws, ref row, "Transactions", $"{vm.TransactionsItems.Count} funding events", maxCols);
                AppendTxSheet(ws, ref row, vm);
                row++;
            }

            // ---- Account Summary ----
            if (vm.Parent != null)
            {
                AppendSectionTitle(ws, ref row, "Account Summary", currency, maxCols);
                // Parent supplies live account figures, so the account summary is only written
                // when the view model has one; AppendAccountSheet itself does not check for null.
                AppendAccountSheet(ws, ref row, vm, maxCols);
                row++;
            }

            // ---- Results ----
            AppendSectionTitle(ws, ref row, "Results", "Performance statistics", maxCols);
            // Results are always written and read only from the precomputed stats, never from the
            // view model collections directly.
            AppendResultsSheet(ws, ref row, stats, maxCols);
            // Two rows of space separate the results grid from the footer.
            row += 2;

            // ---- Footer ----
            var footer = ws.Range(row, 1, row, maxCols);
            footer.Merge();
            var footerParts = new List<string> { reportBranding.Copyright };
            if (!String.IsNullOrWhiteSpace(reportBranding.Website)) footerParts.Add(reportBranding.Website);
            if (!String.IsNullOrWhiteSpace(reportBranding.SupportEmail))    footerParts.Add(reportBranding.SupportEmail);
            if (!String.IsNullOrWhiteSpace(reportBranding.ContactNumber)) footerParts.Add($"Tel: {reportBranding.ContactNumber}");
            footer.Value = String.Join("  ·  ", footerParts);
            footer.Style.Font.FontSize = 8;
            footer.Style.Font.FontColor = XLColor.FromHtml("#" + Brand_Muted);
            footer.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            footer.Style.Border.TopBorder = XLBorderStyleValues.Hair;
            footer.Style.Border.TopBorderColor = XLColor.FromHtml("#E3E7EF");

            // Auto-fit runs first and the fixed widths below then override it: column 1 is pinned
            // at 28 and every other column is raised to at least 14, while auto-fit widths above
            // 14 are kept.
            ws.Columns().AdjustToContents(1, 200);
            ws.Column(1).Width = 28;
            for (Int32 c = 2; c <= maxCols; c++)
            {
                if (ws.Column(c).Width < 14) ws.Column(c).Width = 14;
            }

            // Freezing the first row keeps the title strip in view while the rest of the sheet
            // scrolls.
            ws.SheetView.FreezeRows(1);

            // The stream is disposed on return; ToArray copies its contents, so the returned array
            // stays valid afterwards.
            using var stream = new MemoryStream();
            wb.SaveAs(stream);
            return stream.ToArray();
        }

        // MT5-style: logo sits at the left of the title strip (no separate header band).
        private static void TryEmbedLogo(IXLWorksheet ws, Int32 titleRow, Byte[] bytes)
        {
            // Null or empty input returns at once, which is how a failed or absent logo download
            // ends up as a sheet without a picture.
            if (bytes == null || bytes.Length == 0) return;
            try
            {
                // The stream wraps the caller's bytes read-only and is disposed once AddPicture
                // has consumed it.
                using var stream = new MemoryStream(bytes, writable: false);
                var picture = ws.AddPicture(stream, "BrandLogo");
                // MoveTo offsets the picture 12 pixels right and 8 pixels down from the top-left
                // of column A in the title row, so it sits over the left end of the blue title
                // strip.
                picture.MoveTo(ws.Cell(titleRow, 1), 12, 8);
                // WithSize fixes the picture at 180 by 182 pixels whatever the image's native size
                // or aspect ratio.
                picture.WithSize(180, 182);
                // Move placement makes the picture follow its anchor cell when rows or columns
                // shift, without being resized with them.
                picture.Placement = XLPicturePlacement.Move;
            }
            // ClosedXML can choke on certain SVG/PNG variants — fail soft, no logo, no error.
            catch (Exception)
            {
                // logo is optional; downstream rendering still completes
            }
        }

        /// <summary>
        /// Lays out two label/value pairs on one row. With totalCols 14, half is 7: label1 goes in
        /// column 1, value1 is merged over columns 2 to 7, label2 sits in column 8 and value2 is
        /// merged over columns 9 to 14. The cursor then advances by one row.
        /// </summary>
        private static void AppendIdentityRow(IXLWorksheet ws, ref int row,
            String label1, String value1, String label2, String value2, Int32 totalCols)
        {
            // Integer division, so with an odd column count the spare column goes to the second
            // pair.
            var half = totalCols / 2;
            ws.Cell(row, 1).Value = label1;
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#" + Brand_Muted);

            var v1 = ws.Range(row, 2, row, half);
            v1.Merge();
            v1.Value = value1;
            // Bold is set on the first cell of the merged range, the cell whose content a merged
            // range displays.
            ws.Cell(row, 2).Style.Font.Bold = true;

            ws.Cell(row, half + 1).Value = label2;
            ws.Cell(row, half + 1).Style.Font.Bold = true;
            ws.Cell(row, half + 1).Style.Font.FontColor = XLColor.FromHtml("#" + Brand_Muted);

            var v2 = ws.Range(row, half + 2, row, totalCols);
            v2.Merge();
            v2.Value = value2;
            ws.Cell(row, half + 2).Style.Font.Bold = true;

            row++;
        }

        /// <summary>
        /// Writes six cards as two sheet rows, labels on the cursor row and values on the row
        /// below, then advances the cursor by two.
        /// </summary>
        private static void AppendKpiBanner(IXLWorksheet ws, ref int row, HistoryStats s, String currency, Int32 totalCols)
        {
            // 6 KPI cards across the title-strip width, separated to feel like pills.
            var cards = new[]
            {
                ("Net Profit",     FormatMoney(s.NetProfit,               currency), s.NetProfit >= 0 ? Brand_Pos : Brand_Neg),
                ("Profit Factor",  (Double.IsInfinity(s.ProfitFactor) ? "∞" : s.ProfitFactor.ToString("F2", CultureInfo.InvariantCulture)), Brand_Blue),
                ("Total Trades",   s.TotalTrades.ToString("N0", CultureInfo.InvariantCulture), Brand_Blue),
                ("Win Rate",       s.WinRatePct.ToString("F2", CultureInfo.InvariantCulture) + " %", Brand_Blue),
                ("Max Drawdown",   FormatMoney(-s.MaxDrawdownAbs, currency), Brand_Neg),
                ("Sharpe Ratio",   s.SharpeRatio.ToString("F2", CultureInfo.InvariantCulture), Brand_Blue)
            };

            // With 14 columns and six cards perCard is 2, so cards start at columns 1, 3, 5, 7 and
            // 9, and the last card takes the remainder, columns 11 to 14.
            var perCard = totalCols / cards.Length;
            for (Int32 i = 0; i < cards.Length; i++)
            {
                var startCol = 1 + i * perCard;
                // Only the last card is stretched to totalCols, so the columns left over by the
                // integer division are still covered on the right.
                var endCol = (i == cards.Length - 1) ? totalCols : startCol + perCard - 1;
                var labelRange = ws.Range(row, startCol, row, endCol);
                labelRange.Merge();
                labelRange.Value = cards[i].Item1.ToUpperInvariant();
                labelRange.Style.Font.Bold = true;
                labelRange.Style.Font.FontSize = 8;
                labelRange.Style.Font.FontColor = XLColor.FromHtml("#" + Brand_Muted);
                labelRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#FFFFFF");
                labelRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                labelRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                labelRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#E3E7EF");

                var valueRange = ws.Range(row + 1, startCol, row + 1, endCol);
                valueRange.Merge();
                valueRange.Value = cards[i].Item2;
                valueRange.Style.Font.Bold = true;
                valueRange.Style.Font.FontSize = 15;
                // The value colour comes from the third tuple element: Net Profit is green or red
                // by sign, while Max Drawdown is always red and shown negated, so a 250 drawdown
                // reads "-250.00 USD".
                valueRange.Style.Font.FontColor = XLColor.FromHtml("#" + cards[i].Item3);
                valueRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                valueRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                valueRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#E3E7EF");
            }

            // The value row is taller than the label row to fit the 15-point figures.
            ws.Row(row).Height = 16;
            ws.Row(row + 1).Height = 28;
            row += 2;
        }

        /// <summary>
        /// Writes a single dark merged bar and moves the cursor one row, so the table that follows
        /// starts directly underneath it.
        /// </summary>
        private static void AppendSectionTitle(IXLWorksheet ws, ref int row, String title, String subtitle, Int32 totalCols)
        {
            var r = ws.Range(row, 1, row, totalCols);
            r.Merge();
            // Two leading spaces act as an indent; the subtitle is separated by four spaces and
            // dropped when null or empty.
            r.Value = $"  {title}" + (String.IsNullOrEmpty(subtitle) ? "" : $"    {subtitle}");
            r.Style.Font.Bold = true;
            r.Style.Font.FontSize = 12;
            r.Style.Font.FontColor = XLColor.White;
            r.Style.Fill.BackgroundColor = XLColor.FromHtml("#" + Brand_DarkBg);
            r.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ws.Row(row).Height = 24;
            row++;
        }

        /// <summary>
        /// Shared by every worksheet table header: bold text on the light header fill, with a
        /// medium dark rule beneath separating it from the data rows.
        /// </summary>
        private static void StyleHeader(IXLRange range)
        {
            range.Style.Font.Bold = true;
            range.Style.Font.FontSize = 9;
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#" + Brand_HeaderBg);
            range.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
            range.Style.Border.BottomBorderColor = XLColor.FromHtml("#" + Brand_DarkBg);
            range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }

        /// <summary>
        /// Only rows passed with even set receive the alternate fill, while every row gets the hair
        /// bottom border. Callers start alt at false and flip it after each row, so the first data
        /// row is unfilled and banding begins on the second.
        /// </summary>
        private static void StripeRow(IXLRange range, Boolean even)
        {
            if (even) range.Style.Fill.BackgroundColor = XLColor.FromHtml("#" + Brand_AltRow);
            range.Style.Border.BottomBorder = XLBorderStyleValues.Hair;
            range.Style.Border.BottomBorderColor = XLColor.FromHtml("#E3E7EF");
        }

        /// <summary>
        /// Writes the header, one row per closed position and a TOTALS row. Rows follow the view
        /// model's own order, not the close-time order that ComputeStatistics uses for the equity
        /// curve and streaks.
        /// </summary>
        private static void AppendPositionsSheet(IXLWorksheet ws, ref int row, HistoryViewModel vm, HistoryStats stats)
        {
            // The fourteen headers fix the column indices used by the literal Cell(row, n) calls
            // below; inserting a header means renumbering every later column in this method.
            var headers = new[] { "Symbol", "Ticket", "Open Time", "Type", "Volume", "Open Price", "S/L", "T/P", "Close Time",
                                  "Close Price", "Commission", "Swap", "Profit", "Comment" };
            for (Int32 i = 0; i < headers.Length; i++) ws.Cell(row, i + 1).Value = headers[i];
            StyleHeader(ws.Range(row, 1, row, headers.Length));
            row++;

            var alt = false;
            foreach (var p in vm.PositionsItems)
            {
                // ClassifyClose returns "sl" and/or "tp" when the close price matched that level;
                // both flags can be set when the two levels lie within the tolerance of the close.
                var (slMark, tpMark) = ClassifyClose(p);
                var slHit = slMark == "sl";
                var tpHit = tpMark == "tp";

                ws.Cell(row, 1).Value = p.SymbolName;
                ws.Cell(row, 2).Value = p.Id;
                ws.Cell(row, 3).Value = FormatDate(p.OpenTime);
                ws.Cell(row, 4).Value = p.Side.ToString();
                // Volume gets two decimals and prices five; these are display formats only, and
                // the stored cell values keep full precision.
                ws.Cell(row, 5).Value = p.Amount;            ws.Cell(row, 5).Style.NumberFormat.Format = "0.00";
                ws.Cell(row, 6).Value = p.OpenPrice;         ws.Cell(row, 6).Style.NumberFormat.Format = "0.00000";
                // Stop loss, take profit and close price go through SetOptionalPrice, which leaves
                // the cell empty when the value is null, zero or negative.
                SetOptionalPrice(ws.Cell(row, 7), p.StopLoss);
                SetOptionalPrice(ws.Cell(row, 8), p.TakeProfit);
                ws.Cell(row, 9).Value = FormatDate(p.CloseTime);
                SetOptionalPrice(ws.Cell(row, 10), p.ClosePrice);
                // The two-part number format shows negatives in red with a minus sign, independent
                // of any font colour set on the cell.
                ws.Cell(row, 11).Value = p.Commission;       ws.Cell(row, 11).Style.NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
                ws.Cell(row, 12).Value = p.Interest;         ws.Cell(row, 12).Style.NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
                ws.Cell(row, 13).Value = p.ProfitLoss;       ws.Cell(row, 13).Style.NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
                ws.Cell(row, 13).Style.Font.Bold = true;
                // A zero profit counts as positive here and is coloured green.
                ws.Cell(row, 13).Style.Font.FontColor = XLColor.FromHtml("#" + (p.ProfitLoss >= 0 ? Brand_Pos : Brand_Neg));
                ws.Cell(row, 14).Value = p.Comment ?? String.Empty;

                // The ticket and the numeric block from Volume to Profit are right-aligned; the
                // dates, side and comment stay left-aligned.
                ws.Range(row, 2, row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                ws.Range(row, 5, row, 13).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                // Highlighting is applied after the values so it only changes the matched level's
                // cell.
                if (slHit)
                {
                    ws.Cell(row, 7).Style.Fill.BackgroundColor = XLColor.FromHtml("#" + Brand_SlBg);
                    ws.Cell(row, 7).Style.Font.Bold = true;
                    ws.Cell(row, 7).Style.Font.FontColor = XLColor.FromHtml("#" + Brand_Neg);
                }
                if (tpHit)
                {
                    ws.Cell(row, 8).Style.Fill.BackgroundColor = XLColor.FromHtml("#" + Brand_TpBg);
                    ws.Cell(row, 8).Style.Font.Bold = true;
                    ws.Cell(row, 8).Style.Font.FontColor = XLColor.FromHtml("#" + Brand_Pos);
                }

                StripeRow(ws.Range(row, 1, row, headers.Length), alt);
                // alt flips after every row, so banding alternates by position in the list rather
                // than by any data in the row.
                alt = !alt;
                row++;
            }

            // Totals row
            var totalRange = ws.Range(row, 1, row, headers.Length);
            // The totals row reads from stats rather than summing the rows above: the Volume
            // column holds the trade count, and Profit holds NetProfit, which adds commission and
            // interest effects per trade, so it need not equal the sum of the Profit column.
            ws.Cell(row, 1).Value = "TOTALS";
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 5).Value = stats.TotalTrades;
            ws.Cell(row, 5).Style.NumberFormat.Format = "#,##0";
            ws.Cell(row, 11).Value = stats.TotalCommission;
            ws.Cell(row, 11).Style.NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
            ws.Cell(row, 12).Value = stats.TotalSwap;
            ws.Cell(row, 12).Style.NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
            ws.Cell(row, 13).Value = stats.NetProfit;
            ws.Cell(row, 13).Style.NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
            ws.Cell(row, 13).Style.Font.Bold = true;
            ws.Cell(row, 13).Style.Font.FontColor = XLColor.FromHtml("#" + (stats.NetProfit >= 0 ? Brand_Pos : Brand_Neg));
            // The whole row gets the header fill and a medium top rule, and column 1 is set back
            // to left alignment after the range-wide right alignment.
            totalRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#" + Brand_HeaderBg);
            totalRange.Style.Border.TopBorder = XLBorderStyleValues.Medium;
            totalRange.Style.Border.TopBorderColor = XLColor.FromHtml("#" + Brand_DarkBg);
            totalRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            row++;
        }

        /// <summary>
        /// Deal rows use twelve columns in the same style as the positions table; nullable
        /// commission and profit fall back to 0, so every row shows a number.
        /// </summary>
        private static void AppendDealsSheet(IXLWorksheet ws, ref int row, HistoryViewModel vm)
        {
            var headers = new[] { "Symbol", "Deal", "Time", "Type", "Direction", "Volume", "Price", "S/L", "T/P", "Commission", "Profit", "Comment" };
            for (Int32 i = 0; i < headers.Length; i++) ws.Cell(row, i + 1).Value = headers[i];
            StyleHeader(ws.Range(row, 1, row, headers.Length));
            row++;

            var alt = false;
            foreach (var d in vm.DealsItems)
            {
                ws.Cell(row, 1).Value = d.SymbolName;
                ws.Cell(row, 2).Value = d.Ticket;
                ws.Cell(row, 3).Value = FormatDate(d.DateTime);
                ws.Cell(row, 4).Value = d.Type.ToString();
                // Side is nullable for deals, and a missing direction leaves the cell blank.
                ws.Cell(row, 5).Value = d.Side?.ToString() ?? String.Empty;
                ws.Cell(row, 6).Value = d.Amount; ws.Cell(row, 6).Style.NumberFormat.Format = "0.00";
                SetOptionalPrice(ws.Cell(row, 7), d.OpenPrice);
                SetOptionalPrice(ws.Cell(row, 8), d.StopLoss);
                SetOptionalPrice(ws.Cell(row, 9), d.TakeProfit);
                ws.Cell(row, 10).Value = d.Commission ?? 0;  ws.Cell(row, 10).Style.NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
                // The coalesced value drives both the cell content and its colour, so a deal with
                // no profit shows a green 0.00.
                var pnl = d.ProfitLoss ?? 0;
                ws.Cell(row, 11).Value = pnl;                ws.Cell(row, 11).Style.NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
                ws.Cell(row, 11).Style.Font.Bold = true;
                ws.Cell(row, 11).Style.Font.FontColor = XLColor.FromHtml("#" + (pnl >= 0 ? Brand_Pos : Brand_Neg));
                ws.Cell(row, 12).Value = d.Comment ?? String.Empty;

                ws.Range(row, 2, row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                ws.Range(row, 6, row, 11).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                StripeRow(ws.Range(row, 1, row, headers.Length), alt);
                alt = !alt;
                row++;
            }
        }

        /// <summary>
        /// Orders carry no money columns, so only volume and the three prices are right-aligned;
        /// Status is written as text exactly as received, blank when null.
        /// </summary>
        private static void AppendOrdersSheet(IXLWorksheet ws, ref int row, HistoryViewModel vm)
        {
            var headers = new[] { "Symbol", "Order", "Time", "Type", "Direction", "Volume", "Price", "S/L", "T/P", "Status", "Comment" };
            for (Int32 i = 0; i < headers.Length; i++) ws.Cell(row, i + 1).Value = headers[i];
            StyleHeader(ws.Range(row, 1, row, headers.Length));
            row++;

            var alt = false;
            foreach (var o in vm.OrdersItems)
            {
                ws.Cell(row, 1).Value = o.SymbolName;
                ws.Cell(row, 2).Value = o.Ticket;
                ws.Cell(row, 3).Value = FormatDate(o.DateTime);
                ws.Cell(row, 4).Value = o.Type.ToString();
                ws.Cell(row, 5).Value = o.Side?.ToString() ?? String.Empty;
                ws.Cell(row, 6).Value = o.Amount; ws.Cell(row, 6).Style.NumberFormat.Format = "0.00";
                SetOptionalPrice(ws.Cell(row, 7), o.OpenPrice);
                SetOptionalPrice(ws.Cell(row, 8), o.StopLoss);
                SetOptionalPrice(ws.Cell(row, 9), o.TakeProfit);
                ws.Cell(row, 10).Value = o.Status ?? String.Empty;
                ws.Cell(row, 11).Value = o.Comment ?? String.Empty;

                ws.Range(row, 2, row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                ws.Range(row, 6, row, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                StripeRow(ws.Range(row, 1, row, headers.Length), alt);
                alt = !alt;
                row++;
            }
        }

        /// <summary>
        /// The Stop Loss and Take Profit cells always get red and green bold fonts, even when
        /// SetOptionalPrice leaves them empty, so the colour marks the column rather than a
        /// triggered level.
        /// </summary>
        private static void AppendSltpSheet(IXLWorksheet ws, ref int row, HistoryViewModel vm)
        {
            var headers = new[] { "Symbol", "Ticket", "Time", "Type", "Direction", "Volume", "Stop Loss", "Take Profit", "Profit/Loss", "Comment" };
            for (Int32 i = 0; i < headers.Length; i++) ws.Cell(row, i + 1).Value = headers[i];
            StyleHeader(ws.Range(row, 1, row, headers.Length));
            row++;

            var alt = false;
            foreach (var s in vm.SLTPItems)
            {
                ws.Cell(row, 1).Value = s.SymbolName;
                ws.Cell(row, 2).Value = s.Ticket;
                ws.Cell(row, 3).Value = FormatDate(s.DateTime);
                ws.Cell(row, 4).Value = s.Type.ToString();
                ws.Cell(row, 5).Value = s.Side?.ToString() ?? String.Empty;
                ws.Cell(row, 6).Value = s.Amount; ws.Cell(row, 6).Style.NumberFormat.Format = "0.00";

                SetOptionalPrice(ws.Cell(row, 7), s.StopLoss);
                ws.Cell(row, 7).Style.Font.FontColor = XLColor.FromHtml("#" + Brand_Neg);
                ws.Cell(row, 7).Style.Font.Bold = true;
                SetOptionalPrice(ws.Cell(row, 8), s.TakeProfit);
                ws.Cell(row, 8).Style.Font.FontColor = XLColor.FromHtml("#" + Brand_Pos);
                ws.Cell(row, 8).Style.Font.Bold = true;

                // A missing profit is written as 0 and coloured green, the same rule as the deals
                // sheet.
                var pnl = s.ProfitLoss ?? 0;
                ws.Cell(row, 9).Value = pnl; ws.Cell(row, 9).Style.NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
                ws.Cell(row, 9).Style.Font.Bold = true;
                ws.Cell(row, 9).Style.Font.FontColor = XLColor.FromHtml("#" + (pnl >= 0 ? Brand_Pos : Brand_Neg));
                ws.Cell(row, 10).Value = s.Comment ?? String.Empty;

                ws.Range(row, 2, row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                ws.Range(row, 6, row, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                StripeRow(ws.Range(row, 1, row, headers.Length), alt);
                alt = !alt;
                row++;
            }
        }

        /// <summary>
        /// Uses only the first five columns; the amount is coloured by sign with zero treated as
        /// positive, so deposits and zero entries show green and withdrawals red.
        /// </summary>
        private static void AppendTxSheet(IXLWorksheet ws, ref int row, HistoryViewModel vm)
        {
            var headers = new[] { "Time", "Ticket", "Type", "Amount", "Comment" };
            for (Int32 i = 0; i < headers.Length; i++) ws.Cell(row, i + 1).Value = headers[i];
            StyleHeader(ws.Range(row, 1, row, headers.Length));
            row++;

            var alt = false;
            foreach (var t in vm.TransactionsItems)
            {
                ws.Cell(row, 1).Value = FormatDate(t.DateTime);
                ws.Cell(row, 2).Value = t.Ticket;
                ws.Cell(row, 3).Value = t.Type.ToString();
                ws.Cell(row, 4).Value = t.Amount;
                ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
                ws.Cell(row, 4).Style.Font.Bold = true;
                ws.Cell(row, 4).Style.Font.FontColor = XLColor.FromHtml("#" + (t.Amount >= 0 ? Brand_Pos : Brand_Neg));
                ws.Cell(row, 5).Value = t.Comment ?? String.Empty;

                ws.Range(row, 2, row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                ws.Range(row, 4, row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                StripeRow(ws.Range(row, 1, row, headers.Length), alt);
                alt = !alt;
                row++;
            }
        }

        /// <summary>
        /// Reads Parent without a null check, so it must only be called when vm.Parent is set, as
        /// BuildXlsxAsync ensures.
        /// </summary>
        private static void AppendAccountSheet(IXLWorksheet ws, ref int row, HistoryViewModel vm, Int32 totalCols)
        {
            var parent = vm.Parent;
            // Floating P/L is derived as equity minus balance: for a balance of 10,000 and equity
            // of 10,250 it shows 250.00 in green. Only this entry has the colourize flag set.
            var pairs = new[]
            {
                ("Balance",          parent.Balance,    false),
                ("Credit Facility",  parent.Credit,     false),
                ("Floating P/L",     parent.Equity - parent.Balance, true),
                ("Equity",           parent.Equity,     false),
                ("Margin",           parent.UsedMargin, false),
                ("Free Margin",      parent.FreeMargin, false),
                ("Margin Level %",   parent.MarginLevel, false),
            };

            // Values are merged over columns 2 to half, which is 2 to 7 for 14 columns, leaving
            // the right half of the sheet empty on these rows.
            var half = totalCols / 2;
            foreach (var (label, value, colourize) in pairs)
            {
                ws.Cell(row, 1).Value = label;
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#" + Brand_Muted);

                var rng = ws.Range(row, 2, row, half);
                rng.Merge();
                rng.Value = value;
                rng.Style.NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
                rng.Style.Font.Bold = true;
                rng.Style.Font.FontSize = 10;
                rng.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                if (colourize)
                {
                    rng.Style.Font.FontColor = XLColor.FromHtml("#" + (value >= 0 ? Brand_Pos : Brand_Neg));
                }

                ws.Range(row, 1, row, half).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                ws.Range(row, 1, row, half).Style.Border.BottomBorderColor = XLColor.FromHtml("#E3E7EF");
                row++;
            }
        }

        /// <summary>
        /// Writes 22 label/value pairs two per sheet row: even indices fill the left half, odd
        /// indices the right half, and the cursor moves down after each odd index.
        /// </summary>
        private static void AppendResultsSheet(IXLWorksheet ws, ref int row, HistoryStats s, Int32 totalCols)
        {
            // Values are preformatted strings, so these cells hold text rather than numbers and
            // will not sum or sort numerically in the spreadsheet.
            var rows = new[]
            {
                ("Total Net Profit",            Money(s.NetProfit), true),
                ("Gross Profit",                Money(s.GrossProfit), true),
                ("Gross Loss",                  Money(s.GrossLoss), true),
                ("Profit Factor",               Ratio(s.ProfitFactor), false),
                ("Expected Payoff",             Money(s.ExpectedPayoff), true),
                ("Recovery Factor",             Ratio(s.RecoveryFactor), false),
                ("Sharpe Ratio",                Ratio(s.SharpeRatio), false),
                ("Max Drawdown (abs)",          Money(s.MaxDrawdownAbs), false),
                ("Max Drawdown (%)",            s.MaxDrawdownPct.ToString("F2", CultureInfo.InvariantCulture) + " %", false),
                ("Total Trades",                s.TotalTrades.ToString("N0", CultureInfo.InvariantCulture), false),
                ("Profit Trades",               $"{s.ProfitTrades} ({s.ProfitTradesPct.ToString("F2", CultureInfo.InvariantCulture)}%)", false),
                ("Loss Trades",                 $"{s.LossTrades} ({s.LossTradesPct.ToString("F2", CultureInfo.InvariantCulture)}%)", false),
                ("Long Trades (won %)",         $"{s.LongTrades} ({s.LongWonPct.ToString("F2", CultureInfo.InvariantCulture)}%)", false),
                ("Short Trades (won %)",        $"{s.ShortTrades} ({s.ShortWonPct.ToString("F2", CultureInfo.InvariantCulture)}%)", false),
                ("Largest Profit Trade",        Money(s.LargestProfit), true),
                ("Largest Loss Trade",          Money(s.LargestLoss), true),
                ("Average Profit",              Money(s.AverageProfit), true),
                ("Average Loss",                Money(s.AverageLoss), true),
                ("Max Consecutive Wins",        $"{s.MaxConsecutiveWins} ({Money(s.MaxConsecutiveWinsAmount)})", false),
                ("Max Consecutive Losses",      $"{s.MaxConsecutiveLosses} ({Money(s.MaxConsecutiveLossesAmount)})", false),
                ("Total Commission",            Money(s.TotalCommission), false),
                ("Total Swap",                  Money(s.TotalSwap), false)
            };

            var halfCols = totalCols / 2;
            for (Int32 i = 0; i < rows.Length; i++)
            {
                // For 14 columns, index 0 writes its label in column 1 and its value over columns
                // 2 to 7, and index 1 writes its label in column 8 and its value over columns 9 to
                // 14.
                var col = (i % 2 == 0) ? 1 : halfCols + 1;
                var endCol = (i % 2 == 0) ? halfCols : totalCols;

                var label = ws.Cell(row, col);
                label.Value = rows[i].Item1;
                label.Style.Font.FontColor = XLColor.FromHtml("#" + Brand_Muted);

                var value = ws.Range(row, col + 1, row, endCol);
                value.Merge();
                value.Value = rows[i].Item2;
                value.Style.Font.Bold = true;
                value.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                ws.Range(row, col, row, endCol).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                ws.Range(row, col, row, endCol).Style.Border.BottomBorderColor = XLColor.FromHtml("#E3E7EF");

                // Moving down only after the right-hand entry keeps each pair of entries on one
                // sheet row.
                if ((i % 2 == 1)) row++;
            }
            // With an odd count the last entry sits alone on the left and the cursor has not
            // moved, so this extra step closes that row; with the current 22 entries it does
            // nothing.
            if (rows.Length % 2 == 1) row++;
        }

        /// <summary>
        /// Null, zero and negative values are all treated as no price and leave the cell untouched,
        /// including any value or style it already has.
        /// </summary>
        private static void SetOptionalPrice(IXLCell cell, Double? value)
        {
            if (value.HasValue && value.Value > 0)
            {
                cell.Value = value.Value;
                cell.Style.NumberFormat.Format = "0.00000";
            }
        }
        /// <summary>
        /// Formats the magnitude with thousands separators and puts the sign in front: -1234.5 with
        /// "USD" becomes "-1,234.50 USD".
        /// </summary>
        private static String FormatMoney(Double v, String currency) =>
            $"{(v < 0 ? "-" : String.Empty)}{Math.Abs(v).ToString("N2", CultureInfo.InvariantCulture)} {currency}";
        /// <summary>
        /// Invariant culture keeps comma grouping and a dot decimal on any user locale, so 1234.5
        /// always gives "1,234.50".
        /// </summary>
        private static String Money(Double v) => v.ToString("N2", CultureInfo.InvariantCulture);
        /// <summary>
        /// Infinite ratios, which occur when there are no losing trades or no drawdown, print as ∞
        /// instead of the word Infinity.
        /// </summary>
        private static String Ratio(Double v) => Double.IsInfinity(v) ? "∞" : v.ToString("F2", CultureInfo.InvariantCulture);

        // ============================================================
        // HTML
        // ============================================================

        public static async Task<String> BuildHtmlAsync(HistoryReportSection section, HistoryViewModel vm)
        {
            // Same catalog refresh as the XLSX path, so both formats resolve branding from the
            // same data.
            await RefreshCompaniesFromLicenseApiAsync().ConfigureAwait(false);

            var reportBranding = ResolveReportBranding();
            var account = SessionContextManager.Instance.AccountId.ToString();
            // The client name is the account number prefixed with "Account #"; no personal name is
            // used anywhere in the report.
            var clientName = $"Account #" + account;
            var generated = DateTime.Now.ToString("yyyy.MM.dd HH:mm");
            var currency = "USD";

            // Statistics are computed before the template check because both the template and the
            // inline page need them.
            var stats = ComputeStatistics(vm);

            // A readable template file takes priority; its branch returns early and none of the
            // inline markup below is built.
            var template = LoadHtmlTemplate();
            if (template != null)
            {
                return BuildHtmlFromTemplate(template, vm, stats,
                    reportBranding.BrandName, reportBranding.CompanyName, reportBranding.Website, reportBranding.SupportEmail,
                    reportBranding.ContactNumber,
                    reportBranding.LogoUrl,
                    reportBranding.ServerName,
                    account, clientName, generated, currency, reportBranding.Copyright);
            }

            var sb = new StringBuilder();
            // Inline page: the markup is assembled by hand and every data-derived string passes
            // through Html() before it is appended.
            sb.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
            sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
            sb.Append("<title>").Append(Html(reportBranding.BrandName)).Append(" — Trade History Report</title>\n");
            // The stylesheet is inlined so the single file renders the same without loading any
            // external stylesheet.
            sb.Append(Css());
            sb.Append("</head>\n<body>\n");

            // ---- Header ----
            sb.Append("<header class=\"report-header\">\n  <div class=\"brand\">\n");
            if (!String.IsNullOrWhiteSpace(reportBranding.LogoUrl))
                sb.Append("    <img src=\"").Append(Html(reportBranding.LogoUrl)).Append("\" alt=\"\" class=\"logo\" onerror=\"this.style.display='none'\">\n");
            sb.Append("    <div class=\"brand-text\">\n");
            sb.Append("      <div class=\"eyebrow\">Trade History Report</div>\n");
            sb.Append("      <h1>").Append(Html(reportBranding.BrandName)).Append("</h1>\n");
            // The company line is added only when it differs from the brand name ignoring case,
            // the same rule as the worksheet strip.
            if (!String.Equals(reportBranding.BrandName, reportBranding.CompanyName, StringComparison.OrdinalIgnoreCase))
            {
                sb.Append("      <div class=\"sub\">").Append(Html(reportBranding.CompanyName)).Append("</div>\n");
            }
            if (!String.IsNullOrWhiteSpace(reportBranding.Website))
                sb.Append("      <div class=\"sub\"><a href=\"").Append(Html(reportBranding.Website)).Append("\">").Append(Html(reportBranding.Website)).Append("</a></div>\n");
            if (!String.IsNullOrWhiteSpace(reportBranding.SupportEmail))
                sb.Append("      <div class=\"sub\">Email: <a href=\"mailto:").Append(Html(reportBranding.SupportEmail)).Append("\">").Append(Html(reportBranding.SupportEmail)).Append("</a></div>\n");
            if (!String.IsNullOrWhiteSpace(reportBranding.ContactNumber))
                sb.Append("      <div class=\"sub\">Tel: ").Append(Html(reportBranding.ContactNumber)).Append("</div>\n");
            sb.Append("    </div>\n  </div>\n");
            sb.Append("  <dl class=\"identity\">\n");
            sb.Append("    <div><dt>Name</dt><dd>").Append(Html(clientName)).Append("</dd></div>\n");
            // Same fixed "real, Hedge" text as the worksheet identity row, with only account,
            // currency and server taken from data.
            sb.Append("    <div><dt>Account</dt><dd>").Append(Html(account)).Append(" <span class=\"muted\">(").Append(Html(currency)).Append(", ").Append(Html(reportBranding.ServerName)).Append(", real, Hedge)</span></dd></div>\n");
            sb.Append("    <div><dt>Company</dt><dd>").Append(Html(reportBranding.CompanyName)).Append("</dd></div>\n");
            sb.Append("    <div><dt>Date</dt><dd>").Append(Html(generated)).Append("</dd></div>\n");
            sb.Append("  </dl>\n</header>\n");

            // ---- KPI cards ----
            sb.Append("<section class=\"summary\">\n");
            // HTML KPI values use a "$" suffix while the currency appears as the text "USD"
            // elsewhere; Total Trades is an Int32, so it picks the integer overload and prints
            // without decimals.
            sb.Append(KpiCard("Net Profit", stats.NetProfit, "$", colourize: true));
            sb.Append(KpiCard("Profit Factor", stats.ProfitFactor, String.Empty, isRatio: true));
            sb.Append(KpiCard("Total Trades", stats.TotalTrades));
            sb.Append(KpiCard("Win Rate", stats.WinRatePct, "%"));
            // Drawdown is negated before display, so with colourize it renders red whenever any
            // drawdown occurred and neutral when there was none.
            sb.Append(KpiCard("Max Drawdown", -stats.MaxDrawdownAbs, "$", colourize: true));
            sb.Append(KpiCard("Sharpe Ratio", stats.SharpeRatio, String.Empty, isRatio: true));
            sb.Append("</section>\n");

            // ---- Equity curve ----
            sb.Append("<section class=\"chart-card\">\n");
            sb.Append("  <div class=\"section-title\"><h2>Balance & Equity</h2>")
              .Append("<span class=\"muted\">Cumulative net P&amp;L over time</span></div>\n");
            // The chart reads the curve already stored in stats; with fewer than two points it
            // returns a placeholder message instead of an SVG.
            sb.Append(BuildEquityCurveSvg(vm, stats));
            sb.Append("</section>\n");

            sb.Append("<main>\n");

            // ---- Positions ----
            sb.Append("<section class=\"section\">\n");
            sb.Append("  <div class=\"section-title\"><h2>Positions</h2>")
              .Append("<span class=\"muted\">Closed trades</span></div>\n");
            // The positions section always renders, as in the worksheet, followed by the totals
            // bar built from stats.
            AppendPositionsTable(sb, vm);
            AppendPositionsTotals(sb, stats);
            sb.Append("</section>\n");

            // ---- Deals ----
            if (vm.DealsItems.Count > 0)
            {
                sb.Append("<section class=\"section\">\n");
                sb.Append("  <div class=\"section-title\"><h2>Orders</h2>")
                  .Append("<span class=\"muted\">Executed deals</span></div>\n");
                AppendDealsTable(sb, vm);
                sb.Append("</section>\n");
            }

            // Open positions and working orders come from Parent; each helper returns without
            // output when Parent is null or its list is empty.
            AppendOpenPositionsSection(sb, vm);
            AppendWorkingOrdersSection(sb, vm);

            // ---- Transactions ----
            if (vm.TransactionsItems.Count > 0)
            {
                sb.Append("<section class=\"section\">\n");
                sb.Append("  <div class=\"section-title\"><h2>Transactions</h2>")
                  .Append("<span class=\"muted\">Funding activity</span></div>\n");
                AppendTxTable(sb, vm);
                sb.Append("</section>\n");
            }

            // ---- Account ----
            AppendAccountSummary(sb, vm, currency);

            // ---- Results ----
            AppendResultsSection(sb, stats, currency);

            sb.Append("</main>\n");
            sb.Append("<footer>\n");
            sb.Append("  <div>").Append(Html(reportBranding.Copyright)).Append("</div>\n");
            sb.Append("  <div>").Append(Html(reportBranding.CompanyName)).Append("</div>\n");
            if (!String.IsNullOrWhiteSpace(reportBranding.SupportEmail))
                sb.Append("  <div>Email: <a href=\"mailto:").Append(Html(reportBranding.SupportEmail)).Append("\">").Append(Html(reportBranding.SupportEmail)).Append("</a></div>\n");
            if (!String.IsNullOrWhiteSpace(reportBranding.ContactNumber))
                sb.Append("  <div>Tel: ").Append(Html(reportBranding.ContactNumber)).Append("</div>\n");
            if (!String.IsNullOrWhiteSpace(reportBranding.Website))
                sb.Append("  <div><a href=\"").Append(Html(reportBranding.Website)).Append("\">").Append(Html(reportBranding.Website)).Append("</a></div>\n");
            sb.Append("</footer>\n</body>\n</html>\n");
            return sb.ToString();
        }


        /// <summary>
        /// Forces the company repository to reload; any exception is caught and ignored, so an
        /// export proceeds with whatever the repository already holds.
        /// </summary>
        private static async Task RefreshCompaniesFromLicenseApiAsync()
        {
            try
            {
                await CompaniesRepository.Instance.FetchCompaniesAsync(forceRefresh: true).ConfigureAwait(false);
            }
            catch
            {
                // Report export continues with cached/branding fallbacks.
            }
        }
        /// <summary>
        /// Fills the template by plain string replacement of {{Name}} tokens. Scalar values are
        /// escaped with Html(), while CompanyLine, the three *Block tokens, KpiCards, EquityChart
        /// and DataSections receive ready-made markup and go in unescaped. Tokens the template does
        /// not contain are simply not used, and any other {{...}} text is left as it is.
        /// </summary>
        private static String BuildHtmlFromTemplate(
            String template,
            HistoryViewModel vm, HistoryStats stats,
            String brand, String company, String website, String support, String contactNumber, String logo, String server,
            String account, String clientName, String generated,
            String currency, String copyrightText)
        {
            // KPI cards and data sections are built with the same helpers in the same order as the
            // inline page, so both HTML variants carry identical content.
            var kpiCards = new StringBuilder();
            kpiCards.Append(KpiCard("Net Profit", stats.NetProfit, "$", colourize: true));
            kpiCards.Append(KpiCard("Profit Factor", stats.ProfitFactor, String.Empty, isRatio: true));
            kpiCards.Append(KpiCard("Total Trades", stats.TotalTrades));
            kpiCards.Append(KpiCard("Win Rate", stats.WinRatePct, "%"));
            kpiCards.Append(KpiCard("Max Drawdown", -stats.MaxDrawdownAbs, "$", colourize: true));
            kpiCards.Append(KpiCard("Sharpe Ratio", stats.SharpeRatio, String.Empty, isRatio: true));

            var dataSections = new StringBuilder();

            dataSections.Append("<section class=\"section\">\n");
            dataSections.Append("  <div class=\"section-title\"><h2>Positions</h2>")
              .Append("<span class=\"muted\">Closed trades</span></div>\n");
            AppendPositionsTable(dataSections, vm);
            AppendPositionsTotals(dataSections, stats);
            dataSections.Append("</section>\n");

            if (vm.DealsItems.Count > 0)
            {
                dataSections.Append("<section class=\"section\">\n");
                dataSections.Append("  <div class=\"section-title\"><h2>Orders</h2>")
                  .Append("<span class=\"muted\">Executed deals</span></div>\n");
                AppendDealsTable(dataSections, vm);
                dataSections.Append("</section>\n");
            }

            AppendOpenPositionsSection(dataSections, vm);
            AppendWorkingOrdersSection(dataSections, vm);

            if (vm.TransactionsItems.Count > 0)
            {
                dataSections.Append("<section class=\"section\">\n");
                dataSections.Append("  <div class=\"section-title\"><h2>Transactions</h2>")
                  .Append("<span class=\"muted\">Funding activity</span></div>\n");
                AppendTxTable(dataSections, vm);
                dataSections.Append("</section>\n");
            }

            AppendAccountSummary(dataSections, vm, currency);
            AppendResultsSection(dataSections, stats, currency);

            // Yields an empty string when brand and company match ignoring case, so the template
            // can place {{CompanyLine}} without any condition of its own.
            var companyLine = String.Equals(brand, company, StringComparison.OrdinalIgnoreCase)
                ? String.Empty
                : $"<div class=\"sub\">{Html(company)}</div>";
            // Each contact block collapses to an empty string when its value is blank, letting the
            // template drop the label along with the value.
            var websiteContact = String.IsNullOrWhiteSpace(website)
                ? String.Empty
                : $"<div class=\"contact-item\"><span>Website</span><a href=\"{Html(website)}\">{Html(website)}</a></div>";
            var emailContact = String.IsNullOrWhiteSpace(support)
                ? String.Empty
                : $"<div class=\"contact-item\"><span>Email</span><a href=\"mailto:{Html(support)}\">{Html(support)}</a></div>";
            var phoneContact = String.IsNullOrWhiteSpace(contactNumber)
                ? String.Empty
                : $"<div class=\"contact-item\"><span>Phone</span><b>{Html(contactNumber)}</b></div>";

            // String.Replace is ordinal and replaces every occurrence, so a token may appear
            // several times in the template and each copy is filled.
            var html = template
                .Replace("{{LogoUrl}}", Html(logo ?? String.Empty))
                .Replace("{{BrandName}}", Html(brand))
                .Replace("{{CompanyName}}", Html(company))
                .Replace("{{CompanyLine}}", companyLine)
                .Replace("{{Website}}", Html(website ?? String.Empty))
                .Replace("{{SupportEmail}}", Html(support ?? String.Empty))
                .Replace("{{ContactNumber}}", Html(contactNumber ?? String.Empty))
                .Replace("{{WebsiteBlock}}", websiteContact)
                .Replace("{{SupportEmailBlock}}", emailContact)
                .Replace("{{ContactNumberBlock}}", phoneContact)
                .Replace("{{ClientName}}", Html(clientName))
                .Replace("{{AccountId}}", Html(account))
                .Replace("{{Currency}}", Html(currency))
                .Replace("{{ServerName}}", Html(server))
                .Replace("{{GeneratedDate}}", Html(generated))
                .Replace("{{Copyright}}", Html(copyrightText))
                .Replace("{{KpiCards}}", kpiCards.ToString())
                .Replace("{{EquityChart}}", BuildEquityCurveSvg(vm, stats))
                .Replace("{{DataSections}}", dataSections.ToString());

            return html;
        }
        /// <summary>
        /// Builds one KPI card. The class gets pos or neg only when colourize is set and the value
        /// is non-zero, and kpi-total-trades when the label matches that text ignoring case. A
        /// non-empty suffix goes into its own span: ("Win Rate", 62.5, "%") renders "62.50"
        /// followed by a "%" span.
        /// </summary>
        private static String KpiCard(String label, Double value, String suffix = "",
            Boolean colourize = false, Boolean isRatio = false)
        {
            var cls = !colourize ? "kpi" :
                      value > 0 ? "kpi pos" :
                      value < 0 ? "kpi neg" : "kpi";
            if (String.Equals(label, "Total Trades", StringComparison.OrdinalIgnoreCase))
                cls += " kpi-total-trades";
            // Both branches use two decimals; isRatio only adds the ∞ substitution for infinite
            // values.
            var formatted = isRatio
                ? (Double.IsInfinity(value) ? "∞" : value.ToString("F2", CultureInfo.InvariantCulture))
                : value.ToString("F2", CultureInfo.InvariantCulture);
            return !String.IsNullOrEmpty(suffix)
                ? $"<div class=\"{cls}\"><span>{Html(label)}</span><b><span class=\"kpi-value\">{formatted}</span><span class=\"kpi-suffix\">{Html(suffix)}</span></b></div>\n"
                : $"<div class=\"{cls}\"><span>{Html(label)}</span><b><span class=\"kpi-value\">{formatted}</span></b></div>\n";
        }

        /// <summary>
        /// Integer overload used for trade counts; N0 adds thousands separators, so 1234 renders as
        /// "1,234".
        /// </summary>
        private static String KpiCard(String label, Int32 value)
        {
            var cls = String.Equals(label, "Total Trades", StringComparison.OrdinalIgnoreCase)
                ? "kpi kpi-total-trades"
                : "kpi";
            return $"<div class=\"{cls}\"><span>{Html(label)}</span><b>{value.ToString("N0", CultureInfo.InvariantCulture)}</b></div>\n";
        }

        /// <summary>
        /// Totals bar under the HTML positions table. Trades uses the default integer formatting,
        /// money values use two decimals, and the net profit cell is coloured only when non-zero.
        /// </summary>
        private static void AppendPositionsTotals(StringBuilder sb, HistoryStats stats)
        {
            sb.Append("<div class=\"totals\">\n");
            sb.Append("  <div><span>Trades</span><b>").Append(stats.TotalTrades).Append("</b></div>\n");
            sb.Append("  <div><span>Commission</span><b>")
              .Append(stats.TotalCommission.ToString("F2", CultureInfo.InvariantCulture)).Append("</b></div>\n");
            sb.Append("  <div><span>Swap</span><b>")
              .Append(stats.TotalSwap.ToString("F2", CultureInfo.InvariantCulture)).Append("</b></div>\n");
            var cls = stats.NetProfit > 0 ? "pos" : stats.NetProfit < 0 ? "neg" : String.Empty;
            sb.Append("  <div class=\"").Append(cls).Append("\"><span>Net Profit</span><b>")
              .Append(stats.NetProfit.ToString("F2", CultureInfo.InvariantCulture)).Append("</b></div>\n");
            sb.Append("</div>\n");
        }

        /// <summary>
        /// Renders the live open positions from Parent. These items already hold display strings,
        /// so values are escaped as given; a "-" placeholder for SL, TP, current price or comment
        /// is shown as an empty cell.
        /// </summary>
        private static void AppendOpenPositionsSection(StringBuilder sb, HistoryViewModel vm)
        {
            var items = vm.Parent?.Positions;
            if (items == null || items.Count == 0)
                return;

            sb.Append("<section class=\"section\">\n");
            sb.Append("  <div class=\"section-title\"><h2>Open Positions</h2>")
              .Append("<span class=\"muted\">Currently active trades</span></div>\n");
            sb.Append("<div class=\"table-wrap\">\n");
            sb.Append("<table>\n<thead><tr>");
            foreach (var h in new[] {"Time", "Position", "Symbol", "Type", "Volume", "Price",
                                     "S/L", "T/P", "Market Price", "Swap", "Profit", "Comment" })
                sb.Append("<th>").Append(Html(h)).Append("</th>");
            sb.Append("</tr></thead>\n<tbody>\n");

            foreach (var p in items)
            {
                sb.Append("<tr>");
                sb.Append("<td>").Append(Html(p.Time ?? String.Empty)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(p.Ticket).Append("</td>");
                sb.Append("<td class=\"sym\">").Append(Html(p.Symbol ?? String.Empty)).Append("</td>");
                sb.Append("<td>").Append(Html(p.Type ?? String.Empty)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(Html(p.Volume ?? String.Empty)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(Html(p.OpenPrice ?? String.Empty)).Append("</td>");
                // The equality test runs before the null coalesce, so both null and "-" produce an
                // empty string.
                sb.Append("<td class=\"num\">").Append(Html(p.StopLossDisplay == "-" ? "" : p.StopLossDisplay ?? "")).Append("</td>");
                sb.Append("<td class=\"num\">").Append(Html(p.TakeProfitDisplay == "-" ? "" : p.TakeProfitDisplay ?? "")).Append("</td>");
                sb.Append("<td class=\"num\">").Append(Html(p.CurrentPrice == "-" ? "" : p.CurrentPrice ?? "")).Append("</td>");
                sb.Append("<td class=\"num\">").Append(Html(p.Interest ?? String.Empty)).Append("</td>");
                // The colour class comes from the numeric ProfitValue, while the cell text comes
                // from the preformatted Profit string.
                var pnlCls = p.ProfitValue > 0 ? "pos" : p.ProfitValue < 0 ? "neg" : String.Empty;
                sb.Append("<td class=\"num ").Append(pnlCls).Append("\">").Append(Html(p.Profit ?? String.Empty)).Append("</td>");
                sb.Append("<td>").Append(Html(p.Comment == "-" ? "" : p.Comment ?? "")).Append("</td>");
                sb.Append("</tr>\n");
            }

            sb.Append("</tbody>\n</table>\n</div>\n</section>\n");
        }

        /// <summary>
        /// Same pattern for pending orders from Parent; the State column is the literal text
        /// "placed" on every row, not a value read from the order.
        /// </summary>
        private static void AppendWorkingOrdersSection(StringBuilder sb, HistoryViewModel vm)
        {
            var items = vm.Parent?.PendingOrders;
            if (items == null || items.Count == 0)
                return;

            sb.Append("<section class=\"section\">\n");
            sb.Append("  <div class=\"section-title\"><h2>Working Orders</h2>")
              .Append("<span class=\"muted\">Pending entries</span></div>\n");
            sb.Append("<div class=\"table-wrap\">\n");
            sb.Append("<table>\n<thead><tr>");
            foreach (var h in new[] { "Open Time", "Order", "Symbol", "Type", "Volume", "Price",
                                      "S/L", "T/P", "State", "Comment" })
                sb.Append("<th>").Append(Html(h)).Append("</th>");
            sb.Append("</tr></thead>\n<tbody>\n");

            foreach (var p in items)
            {
                sb.Append("<tr>");
                sb.Append("<td>").Append(Html(p.Time ?? String.Empty)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(p.Ticket).Append("</td>");
                sb.Append("<td class=\"sym\">").Append(Html(p.Symbol ?? String.Empty)).Append("</td>");
                sb.Append("<td>").Append(Html(p.Type ?? String.Empty)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(Html(p.Volume ?? String.Empty)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(Html(p.Price ?? String.Empty)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(Html(p.StopLoss == "-" ? "" : p.StopLoss ?? "")).Append("</td>");
                sb.Append("<td class=\"num\">").Append(Html(p.TakeProfit == "-" ? "" : p.TakeProfit ?? "")).Append("</td>");
                sb.Append("<td>placed</td>");
                sb.Append("<td>").Append(Html(p.Comment == "-" ? "" : p.Comment ?? "")).Append("</td>");
                sb.Append("</tr>\n");
            }

            sb.Append("</tbody>\n</table>\n</div>\n</section>\n");
        }

        /// <summary>
        /// HTML counterpart of AppendAccountSheet, but it checks Parent itself and writes nothing
        /// when Parent is null.
        /// </summary>
        private static void AppendAccountSummary(StringBuilder sb, HistoryViewModel vm, String currency)
        {
            var parent = vm.Parent;
            if (parent == null) return;
            sb.Append("<section class=\"section\">\n");
            sb.Append("  <div class=\"section-title\"><h2>Account Summary</h2>")
              .Append("<span class=\"muted\">").Append(Html(currency)).Append("</span></div>\n");
            sb.Append("<div class=\"account-grid\">\n");

            sb.Append(AccountRow("Balance",         parent.Balance));
            sb.Append(AccountRow("Credit Facility", parent.Credit));
            sb.Append(AccountRow("Floating P/L",    parent.Equity - parent.Balance, colourize: true));
            sb.Append(AccountRow("Equity",          parent.Equity));
            sb.Append(AccountRow("Margin",          parent.UsedMargin));
            sb.Append(AccountRow("Free Margin",     parent.FreeMargin));
            // Only Margin Level gets the percent suffix; the other rows are plain two-decimal
            // amounts.
            sb.Append(AccountRow("Margin Level",    parent.MarginLevel, isPercent: true));

            sb.Append("</div>\n</section>\n");
        }

        /// <summary>
        /// Uses N2, so 10250 becomes "10,250.00" and a margin level of 350 becomes "350.00 %" when
        /// isPercent is set; pos or neg classes apply only with colourize.
        /// </summary>
        private static String AccountRow(String label, Double value, Boolean colourize = false, Boolean isPercent = false)
        {
            var cls = !colourize ? "account-row" :
                      value > 0 ? "account-row pos" :
                      value < 0 ? "account-row neg" : "account-row";
            var formatted = value.ToString("N2", CultureInfo.InvariantCulture);
            if (isPercent) formatted += " %";
            return $"<div class=\"{cls}\"><span>{Html(label)}</span><b>{formatted}</b></div>\n";
        }

        /// <summary>
        /// Lists more rows than the worksheet Results block, adding maximal consecutive profit and
        /// loss and average streak lengths; all three drawdown rows come from the same two stats
        /// fields.
        /// </summary>
        private static void AppendResultsSection(StringBuilder sb, HistoryStats s, String currency)
        {
            sb.Append("<section class=\"section results\">\n");
            sb.Append("  <div class=\"section-title\"><h2>Results</h2>")
              .Append("<span class=\"muted\">Performance statistics</span></div>\n");
            sb.Append("<div class=\"results-grid\">\n");
            sb.Append(StatRow("Total Net Profit",              s.NetProfit, colourize: true));
            sb.Append(StatRow("Gross Profit",                  s.GrossProfit, colourize: true));
            sb.Append(StatRow("Gross Loss",                    s.GrossLoss, colourize: true));
            sb.Append(StatRow("Profit Factor",                 s.ProfitFactor, isRatio: true));
            sb.Append(StatRow("Expected Payoff",               s.ExpectedPayoff, colourize: true));
            sb.Append(StatRow("Recovery Factor",               s.RecoveryFactor, isRatio: true));
            sb.Append(StatRow("Sharpe Ratio",                  s.SharpeRatio, isRatio: true));
            // Absolute, maximal and relative drawdown all derive from MaxDrawdownAbs and
            // MaxDrawdownPct in different orders: 300 and 25 give "300.00", "300.00 (25.00%)" and
            // "25.00% (300.00)".
            sb.Append(StatRow("Balance Drawdown Absolute",     s.MaxDrawdownAbs));
            sb.Append(StatRowRaw("Balance Drawdown Maximal",   $"{s.MaxDrawdownAbs.ToString("F2", CultureInfo.InvariantCulture)} ({s.MaxDrawdownPct.ToString("F2", CultureInfo.InvariantCulture)}%)"));
            sb.Append(StatRowRaw("Balance Drawdown Relative",  $"{s.MaxDrawdownPct.ToString("F2", CultureInfo.InvariantCulture)}% ({s.MaxDrawdownAbs.ToString("F2", CultureInfo.InvariantCulture)})"));
            sb.Append(StatRow("Total Trades",                  s.TotalTrades));
            sb.Append(StatRowRaw("Short Trades (won %)",       $"{s.ShortTrades} ({s.ShortWonPct.ToString("F2", CultureInfo.InvariantCulture)}%)"));
            sb.Append(StatRowRaw("Long Trades (won %)",        $"{s.LongTrades} ({s.LongWonPct.ToString("F2", CultureInfo.InvariantCulture)}%)"));
            sb.Append(StatRowRaw("Profit Trades (% of total)", $"{s.ProfitTrades} ({s.ProfitTradesPct.ToString("F2", CultureInfo.InvariantCulture)}%)"));
            sb.Append(StatRowRaw("Loss Trades (% of total)",   $"{s.LossTrades} ({s.LossTradesPct.ToString("F2", CultureInfo.InvariantCulture)}%)"));
            sb.Append(StatRow("Largest profit trade",          s.LargestProfit, colourize: true));
            sb.Append(StatRow("Largest loss trade",            s.LargestLoss, colourize: true));
            sb.Append(StatRow("Average profit trade",          s.AverageProfit, colourize: true));
            sb.Append(StatRow("Average loss trade",            s.AverageLoss, colourize: true));
            // These rows show the longest streak by count with its summed amount in brackets; the
            // two "Maximal" rows below show the largest-sum streak with its count.
            sb.Append(StatRowRaw("Maximum consecutive wins ($)",   $"{s.MaxConsecutiveWins} ({s.MaxConsecutiveWinsAmount.ToString("F2", CultureInfo.InvariantCulture)})"));
            sb.Append(StatRowRaw("Maximum consecutive losses ($)", $"{s.MaxConsecutiveLosses} ({s.MaxConsecutiveLossesAmount.ToString("F2", CultureInfo.InvariantCulture)})"));
            sb.Append(StatRowRaw("Maximal consecutive profit (count)", $"{s.MaximalConsecutiveProfit.ToString("F2", CultureInfo.InvariantCulture)} ({s.MaximalConsecutiveProfitCount})"));
            sb.Append(StatRowRaw("Maximal consecutive loss (count)",   $"{s.MaximalConsecutiveLoss.ToString("F2", CultureInfo.InvariantCulture)} ({s.MaximalConsecutiveLossCount})"));
            // Average streak lengths go through the Double overload without colour, so they print
            // with two decimals, e.g. "1.50".
            sb.Append(StatRow("Average consecutive wins",      s.AverageConsecutiveWins));
            sb.Append(StatRow("Average consecutive losses",    s.AverageConsecutiveLosses));
            sb.Append("</div>\n</section>\n");
        }

        /// <summary>
        /// Two-decimal stat row; with isRatio an infinite profit or recovery factor prints ∞, and
        /// colour classes apply only when colourize is set and the value is non-zero.
        /// </summary>
        private static String StatRow(String label, Double value, Boolean colourize = false, Boolean isRatio = false)
        {
            var cls = !colourize ? "stat" :
                      value > 0 ? "stat pos" :
                      value < 0 ? "stat neg" : "stat";
            var formatted = isRatio
                ? (Double.IsInfinity(value) ? "∞" : value.ToString("F2", CultureInfo.InvariantCulture))
                : value.ToString("F2", CultureInfo.InvariantCulture);
            return $"<div class=\"{cls}\"><span>{Html(label)}</span><b>{formatted}</b></div>\n";
        }

        /// <summary>
        /// Integer stat row with thousands separators and no colour class.
        /// </summary>
        private static String StatRow(String label, Int32 value)
            => $"<div class=\"stat\"><span>{Html(label)}</span><b>{value.ToString("N0", CultureInfo.InvariantCulture)}</b></div>\n";

        /// <summary>
        /// The value is escaped like the label, so callers pass preformatted plain text here, not
        /// markup.
        /// </summary>
        private static String StatRowRaw(String label, String value)
            => $"<div class=\"stat\"><span>{Html(label)}</span><b>{Html(value)}</b></div>\n";

        // ------------------------------------------------------------
        // Equity curve (inline SVG)
        // ------------------------------------------------------------

        private static String BuildEquityCurveSvg(HistoryViewModel vm, HistoryStats stats)
        {
            // Draws the curve from ComputeStatistics into a fixed 1240 by 380 viewBox that CSS
            // scales to the container width. EquityCurve holds a starting point plus one point per
            // trade, so any history with at least one closed position has two or more points.
            var points = stats.EquityCurve;
            // Reached only when there are no closed positions, since a single trade already yields
            // the start and end points.
            if (points.Count < 2)
            {
                return "<div class=\"chart-empty\">Not enough closed trades to plot the equity curve.</div>\n";
            }

            // The plot area is 1140 by 312 units offset 24 from the top-left; the room between
            // 1164 and 1240 on the right holds the y-axis labels.
            const Int32 chartW = 1140;
            const Int32 chartH = 312;
            const Double leftMargin = 24;
            const Double topMargin = 24;
            // Kept as a literal equal to chartW plus leftMargin; changing either of those
            // constants means updating this value too.
            const Double rightMargin = 1164; // chartW + leftMargin
            // bottomMargin is the plot's bottom edge, 336, and the x-axis labels are placed 22
            // units below it.
            const Double bottomMargin = chartH + topMargin;
            const Double rightAxisX = rightMargin + 8;
            const Int32 yTicks = 6;
            const Int32 xTicks = 12;
            const Int32 svgW = 1240;
            const Int32 svgH = 380;

            // Value range of the curve.
            var minY = Double.MaxValue;
            // One pass finds the lowest and highest curve values, which fix the vertical scale.
            var maxY = Double.MinValue;
            foreach (var (_, y) in points)
            {
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }

            // A flat curve would make maxY minus minY zero and Sy would divide by zero, so the
            // range is widened by 1 each way: a constant 1000 becomes 999 to 1001 before padding.
            var isNearConstant = Math.Abs(maxY - minY) < 1e-9;
            if (isNearConstant)
            {
                maxY += 1;
                minY -= 1;
            }

            // 8% vertical breathing room
            var pad = (maxY - minY) * 0.08;
            // Eight percent of the span is added above and below; for values from 900 to 1200 the
            // pad is 24, giving a scale from 876 to 1224.
            minY -= pad;
            maxY += pad;

            // The first point carries the first trade's open time and later points carry close
            // times, so minX and maxX are taken from the ends of the list rather than scanned.
            var minX = points[0].Time.Ticks;
            var maxX = points[points.Count - 1].Time.Ticks;

            // Sx and Sy are local functions that read minX, maxX, minY and maxY when called, not
            // when declared, so the zero-span adjustment on the next statement still takes effect.
            // Sy flips the axis so the largest value maps to the top margin.
            Double Sx(DateTime t) => leftMargin + (Double)(t.Ticks - minX) / (maxX - minX) * chartW;
            Double Sy(Double y) => topMargin + (1.0 - (y - minY) / (maxY - minY)) * chartH;

            // When every point shares one timestamp the span is widened to one hour so Sx does not
            // divide by zero; all points then land at the left edge.
            if (maxX == minX) maxX = minX + TimeSpan.TicksPerHour;

            var sb = new StringBuilder();
            var last = points[points.Count - 1].Value;

            sb.Append("<div class=\"equity-head\">");
            // The header metrics show the final curve value and the absolute max drawdown as plain
            // two-decimal numbers.
            sb.Append("<div class=\"equity-metric\"><span>Equity</span><b>")
                .Append(last.ToString("N2", CultureInfo.InvariantCulture))
                .Append("</b></div>");
            sb.Append("<div class=\"equity-metric muted\"><span>Max Drawdown</span><b>")
                .Append(stats.MaxDrawdownAbs.ToString("N2", CultureInfo.InvariantCulture))
                .Append("</b></div>");
            sb.Append("</div>\n");
            // preserveAspectRatio with meet keeps the drawing undistorted while CSS stretches its
            // width to 100%.
            sb.Append($"<svg viewBox=\"0 0 {svgW} {svgH}\" xmlns=\"http://www.w3.org/2000/svg\" preserveAspectRatio=\"xMidYMid meet\" class=\"equity-svg\">\n");

            sb.Append("<defs>\n");
            // The vertical gradient fades the fill under the curve from 40% opacity at the top to
            // 2% at the bottom; it is referenced from the area-fill CSS class.
            sb.Append("  <linearGradient id=\"areaGrad\" x1=\"0\" y1=\"0\" x2=\"0\" y2=\"1\">\n");
            sb.Append("    <stop offset=\"0%\" stop-color=\"#4e8cff\" stop-opacity=\"0.40\"/>\n");
            sb.Append("    <stop offset=\"65%\" stop-color=\"#3d7dff\" stop-opacity=\"0.18\"/>\n");
            sb.Append("    <stop offset=\"100%\" stop-color=\"#3d7dff\" stop-opacity=\"0.02\"/>\n");
            sb.Append("  </linearGradient>\n");
            sb.Append("</defs>\n");

            // The frame and background rectangles share the plot geometry and differ only in their
            // CSS classes.
            sb.Append("<rect class=\"chart-frame\" x=\"")
                .Append(leftMargin)
                .Append("\" y=\"")
                .Append(topMargin)
                .Append("\" width=\"")
                .Append(chartW)
                .Append("\" height=\"")
                .Append(chartH)
                .Append("\" rx=\"10\" ry=\"10\"/>\n");
            sb.Append("<rect class=\"plot-bg\" x=\"")
                .Append(leftMargin)
                .Append("\" y=\"")
                .Append(topMargin)
                .Append("\" width=\"")
                .Append(chartW)
                .Append("\" height=\"")
                .Append(chartH)
                .Append("\" rx=\"10\" ry=\"10\"/>\n");

            // Grid + Y-axis labels on the outer right side.
            for (var tick = 0; tick <= yTicks; tick++)
            {
                // With six ticks, horizontal grid lines fall every 52 units from 24 to 336, and
                // their labels step evenly from maxY down to minY.
                var ySvg = topMargin + (Double)chartH * tick / yTicks;
                var yValue = maxY - ((maxY - minY) * tick / yTicks);
                // Labels are rounded to whole numbers with grouping, so a very narrow value range
                // can repeat the same label.
                var label = yValue.ToString("N0", CultureInfo.InvariantCulture);
                sb.Append("<line x1=\"")
                  .Append(leftMargin)
                  .Append("\" y1=\"")
                  .Append(ySvg.ToString("F1", CultureInfo.InvariantCulture))
                  .Append("\" x2=\"")
                  .Append(rightMargin)
                  .Append("\" y2=\"")
                  .Append(ySvg.ToString("F1", CultureInfo.InvariantCulture))
                  .Append("\" class=\"grid\"/>\n");
                // Labels start 8 units right of the plot and 4 units lower than the line so the
                // text sits roughly centred on it.
                sb.Append("<text x=\"")
                  .Append(rightAxisX)
                  .Append("\" y=\"")
                  .Append((ySvg + 4).ToString("F1", CultureInfo.InvariantCulture))
                  .Append("\" class=\"axis axis-right\" text-anchor=\"start\">")
                  .Append(label)
                  .Append("</text>\n");
            }

            // Vertical grid
            for (var tick = 0; tick <= xTicks; tick++)
            {
                // Twelve vertical divisions of 95 units each, spaced evenly and unrelated to the
                // data timestamps.
                var xSvg = leftMargin + (Double)chartW * tick / xTicks;
                sb.Append("<line x1=\"")
                  .Append(xSvg.ToString("F1", CultureInfo.InvariantCulture))
                  .Append("\" y1=\"")
                  .Append(topMargin)
                  .Append("\" x2=\"")
                  .Append(xSvg.ToString("F1", CultureInfo.InvariantCulture))
                  .Append("\" y2=\"")
                  .Append(topMargin + chartH)
                  .Append("\" class=\"grid-v\"/>\n");
            }

            // X axis labels
            var xSet = new HashSet<Int32>();
            // X labels are placed at point indices, not at even time steps: seven fractions from 0
            // to 1 of the index range are rounded and de-duplicated by the set, so a three-point
            // curve gets labels at indices 0, 1 and 2 only.
            for (var tick = 0; tick <= yTicks; tick++)
            {
                var idx = (Int32)Math.Round((points.Count - 1) * (Double)tick / yTicks);
                // Clamp keeps the rounded index inside the list bounds.
                xSet.Add(Math.Clamp(idx, 0, points.Count - 1));
            }

            // The set is sorted before output so the labels appear left to right in the markup.
            foreach (var idx in xSet.OrderBy(i => i))
            {
                var t = points[idx].Time;
                var x = Sx(t);
                var xPos = x.ToString("F1", CultureInfo.InvariantCulture);
                sb.Append("<text x=\"")
                    .Append(xPos)
                    .Append("\" y=\"")
                    .Append(bottomMargin + 22)
                    .Append("\" class=\"axis x\" text-anchor=\"middle\">")
                    .Append(Html(t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
                    .Append("</text>\n");
            }

            // Build path
            var path = new StringBuilder();
            // Three paths are built in one pass: path is the equity line, area traces the running
            // peak, and guide is the equity line closed down to the plot bottom for the gradient
            // fill.
            var area = new StringBuilder();
            var guide = new StringBuilder();
            // Each path starts with a move-to; the first point then appends only its coordinates.
            path.Append('M');
            area.Append('M');

            // peak holds the highest value seen so far and is raised before each point is plotted,
            // so the peak line never goes down.
            var peak = points[0].Value;
            for (var i = 0; i < points.Count; i++)
            {
                var (t, y) = points[i];
                var x = Sx(t);
                var yPos = Sy(y);

                if (y > peak) peak = y;
                var peakY = Sy(peak);

                // For the first point, guide moves to the plot bottom beneath it and then rises to
                // the value, so the filled area has a vertical left edge.
                if (i == 0)
                {
                    guide.Append('M')
                        .Append(x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                        .Append((topMargin + chartH).ToString("F1", CultureInfo.InvariantCulture)).Append(' ');
                    path.Append(x.ToString("F1", CultureInfo.InvariantCulture)).Append(',').Append(yPos.ToString("F1", CultureInfo.InvariantCulture));
                    area.Append(x.ToString("F1", CultureInfo.InvariantCulture)).Append(',').Append(peakY.ToString("F1", CultureInfo.InvariantCulture));
                    guide.Append(x.ToString("F1", CultureInfo.InvariantCulture)).Append(',').Append(yPos.ToString("F1", CultureInfo.InvariantCulture));
                    continue;
                }

                // Segments are stepped: a horizontal run to the new x at the previous level, then
                // a vertical jump to the new level. For points at 1000 and then 1200, the line
                // runs right at the 1000 height and climbs to 1200 at the second close time, so
                // each trade shows as a step.
                var prev = Sy(points[i - 1].Value);
                var prevPeakY = Sy(Math.Max(peak, points[i - 1].Value));

                path.Append(" L")
                    .Append(x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                    .Append(prev.ToString("F1", CultureInfo.InvariantCulture))
                    .Append(" L")
                    .Append(x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                    .Append(yPos.ToString("F1", CultureInfo.InvariantCulture));

                // The peak path uses the same two-part step pattern, driven by the running peak
                // instead of the equity value.
                area.Append(" L")
                    .Append(x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                    .Append(prevPeakY.ToString("F1", CultureInfo.InvariantCulture))
                    .Append(" L")
                    .Append(x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                    .Append(peakY.ToString("F1", CultureInfo.InvariantCulture));

                guide.Append(" L")
                    .Append(x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                    .Append(prev.ToString("F1", CultureInfo.InvariantCulture))
                    .Append(" L")
                    .Append(x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                    .Append(yPos.ToString("F1", CultureInfo.InvariantCulture));
            }

            // guide is closed by dropping from the last point to the plot bottom, and Z returns to
            // the bottom corner where it started.
            var lastX = Sx(points[points.Count - 1].Time);
            guide.Append(' ')
                .Append(lastX.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                .Append((topMargin + chartH).ToString("F1", CultureInfo.InvariantCulture))
                .Append(" Z");

            // Drawing order sets the stacking: the fill first, then the dashed peak line, then a
            // wide translucent glow and the main line drawn on top from the same path data.
            sb.Append("<path d=\"").Append(guide).Append("\" class=\"area-fill\"/>\n");
            sb.Append("<path d=\"").Append(area).Append("\" class=\"line-peak\"/>\n");
            sb.Append("<path d=\"").Append(path).Append("\" class=\"line-glow\"/>\n");
            sb.Append("<path d=\"").Append(path).Append("\" class=\"line-main\"/>\n");

            // End marker and end value
            var ySvgLast = Sy(points[points.Count - 1].Value);
            var xEndPos = lastX;
            sb.Append("<circle cx=\"")
                .Append(xEndPos.ToString("F1", CultureInfo.InvariantCulture))
                .Append("\" cy=\"")
                .Append(ySvgLast.ToString("F1", CultureInfo.InvariantCulture))
                .Append("\" r=\"10\" class=\"last-ring\"/>\n");
            sb.Append("<circle cx=\"")
                .Append(xEndPos.ToString("F1", CultureInfo.InvariantCulture))
                .Append("\" cy=\"")
                .Append(ySvgLast.ToString("F1", CultureInfo.InvariantCulture))
                .Append("\" r=\"5\" class=\"last-dot\"/>\n");
            // The value label sits 14 units right of and 10 above the end dot but is kept inside
            // the plot, at most x 1156 and at least y 38, so an endpoint at the right edge or top
            // does not push it off the canvas.
            var labelX = Math.Min(rightMargin - 8, xEndPos + 14);
            var labelY = Math.Max(topMargin + 14, ySvgLast - 10);
            sb.Append("<text x=\"")
                .Append(labelX.ToString("F1", CultureInfo.InvariantCulture))
                .Append("\" y=\"")
                .Append(labelY.ToString("F1", CultureInfo.InvariantCulture))
                .Append("\" class=\"last-value\">")
                .Append(points[points.Count - 1].Value.ToString("N2", CultureInfo.InvariantCulture))
                .Append("</text>\n");

            // Compact legend near the top-left
            sb.Append("<g class=\"legend\">");
            // The legend samples reuse the line-main and line-peak classes so they match the
            // plotted strokes.
            sb.Append("<line x1=\"32\" y1=\"16\" x2=\"52\" y2=\"16\" class=\"line-main\"/>");
            sb.Append("<text x=\"58\" y=\"20\" class=\"axis\">Equity</text>");
            sb.Append("<line x1=\"116\" y1=\"16\" x2=\"136\" y2=\"16\" class=\"line-peak\"/>");
            sb.Append("<text x=\"142\" y=\"20\" class=\"axis\">Peak</text>");
            sb.Append("</g>\n");

            sb.Append("</svg>\n");
            return sb.ToString();
        }

        // ============================================================
        // Statistics
        // ============================================================

        private sealed class HistoryStats
        {
            /// <summary>
            /// Sum over all trades of profit minus commission plus interest, as accumulated in
            /// ComputeStatistics.
            /// </summary>
            public Double NetProfit;
            public Double GrossProfit;
            /// <summary>
            /// Sum of negative trade profits, so it is zero or negative; commission and interest
            /// are not part of the gross figures.
            /// </summary>
            public Double GrossLoss;
            public Int32  TotalTrades;
            public Int32  ProfitTrades;
            public Int32  LossTrades;
            /// <summary>
            /// Share of all trades, on a 0 to 100 scale; break-even trades count in the total but
            /// in neither percentage.
            /// </summary>
            public Double ProfitTradesPct;
            public Double LossTradesPct;
            public Int32  ShortTrades;
            public Int32  LongTrades;
            public Double ShortWonPct;
            public Double LongWonPct;
            /// <summary>
            /// Set equal to ProfitTradesPct; the two names feed different outputs.
            /// </summary>
            public Double WinRatePct;
            /// <summary>
            /// Gross profit over the size of gross loss, or positive infinity when there is no
            /// losing trade.
            /// </summary>
            public Double ProfitFactor;
            public Double RecoveryFactor;
            /// <summary>
            /// Mean per-trade profit divided by its sample standard deviation, unscaled; stays 0
            /// with fewer than two trades or no variation.
            /// </summary>
            public Double SharpeRatio;
            public Double ExpectedPayoff;
            /// <summary>
            /// Largest drop from a running equity peak, stored as a positive amount.
            /// </summary>
            public Double MaxDrawdownAbs;
            /// <summary>
            /// That drawdown as a percentage of the peak it was measured from.
            /// </summary>
            public Double MaxDrawdownPct;
            public Double LargestProfit;
            public Double LargestLoss;
            public Double AverageProfit;
            public Double AverageLoss;
            /// <summary>
            /// Length of the longest winning run; its summed profit goes in
            /// MaxConsecutiveWinsAmount.
            /// </summary>
            public Int32  MaxConsecutiveWins;
            public Double MaxConsecutiveWinsAmount;
            public Int32  MaxConsecutiveLosses;
            public Double MaxConsecutiveLossesAmount;
            /// <summary>
            /// Largest summed profit over any winning run, with that run's length in the Count
            /// field; it can belong to a different run than MaxConsecutiveWins.
            /// </summary>
            public Double MaximalConsecutiveProfit;
            public Int32  MaximalConsecutiveProfitCount;
            public Double MaximalConsecutiveLoss;
            public Int32  MaximalConsecutiveLossCount;
            public Double AverageConsecutiveWins;
            public Double AverageConsecutiveLosses;
            public Double TotalCommission;
            public Double TotalSwap;
            /// <summary>
            /// Created inline and readonly, so the list exists even in the default instance
            /// returned for an empty history; ComputeStatistics only appends to it.
            /// </summary>
            public readonly List<(DateTime Time, Double Value)> EquityCurve = new List<(DateTime Time, Double Value)>();
        }

        /// <summary>
        /// Returns a HistoryStats with every field at its default when there are no positions,
        /// which gives zero KPIs, a zero profit factor and an empty equity curve.
        /// </summary>
        private static HistoryStats ComputeStatistics(HistoryViewModel vm)
        {
            var s = new HistoryStats();
            // Trades are ordered by close time, using open time when close time is null; drawdown
            // and streaks depend on this order. OrderBy is stable, so trades with equal times keep
            // their view model order.
            var items = vm.PositionsItems
                .OrderBy(p => p.CloseTime ?? p.OpenTime)
                .ToList();

            if (items.Count == 0) return s;

            // Holds every trade's raw ProfitLoss, gains and losses alike, in sorted order; it
            // feeds the counts, averages, Sharpe ratio and streaks.
            var wins   = new List<Double>(items.Count);
            foreach (var p in items)
            {
                var pnl = p.ProfitLoss;
                wins.Add(pnl);
                // Net profit takes each trade's profit, subtracts commission and adds interest,
                // while the gross figures below use the raw profit only.
                s.NetProfit      += pnl - p.Commission + p.Interest;
                s.TotalCommission += p.Commission;
                s.TotalSwap       += p.Interest;
                if (pnl > 0)       s.GrossProfit += pnl;
                else if (pnl < 0)  s.GrossLoss   += pnl;
                // Any side other than Sell is counted as a long trade.
                if (p.Side == EnSideType.Sell) s.ShortTrades++; else s.LongTrades++;
            }

            s.TotalTrades   = items.Count;
            // Trades with exactly zero profit count as neither profit nor loss trades, so the two
            // percentages can add up to less than 100.
            s.ProfitTrades  = wins.Count(p => p > 0);
            s.LossTrades    = wins.Count(p => p < 0);
            s.ProfitTradesPct = s.TotalTrades > 0 ? 100.0 * s.ProfitTrades / s.TotalTrades : 0;
            s.LossTradesPct   = s.TotalTrades > 0 ? 100.0 * s.LossTrades   / s.TotalTrades : 0;
            s.WinRatePct      = s.ProfitTradesPct;
            // The won counts test Sell and Buy explicitly, so a trade with any other side counts
            // toward LongTrades but never toward longWon.
            var shortWon = items.Count(t => t.Side == EnSideType.Sell && t.ProfitLoss > 0);
            var longWon  = items.Count(t => t.Side == EnSideType.Buy  && t.ProfitLoss > 0);
            s.ShortWonPct = s.ShortTrades > 0 ? 100.0 * shortWon / s.ShortTrades : 0;
            s.LongWonPct  = s.LongTrades  > 0 ? 100.0 * longWon  / s.LongTrades  : 0;
            // Gross profit 300 with gross loss -100 gives 3.00; with no losing trade the factor is
            // positive infinity and prints as ∞.
            s.ProfitFactor = s.GrossLoss < 0 ? Math.Abs(s.GrossProfit / s.GrossLoss) : Double.PositiveInfinity;
            // Average net result per trade: a net profit of 250 over 10 trades gives 25.
            s.ExpectedPayoff = s.TotalTrades > 0 ? s.NetProfit / s.TotalTrades : 0;

            // DefaultIfEmpty(0) makes each of these 0 instead of throwing when there are no
            // winning or no losing trades.
            s.LargestProfit  = wins.Where(p => p > 0).DefaultIfEmpty(0).Max();
            s.LargestLoss    = wins.Where(p => p < 0).DefaultIfEmpty(0).Min();
            s.AverageProfit  = wins.Where(p => p > 0).DefaultIfEmpty(0).Average();
            s.AverageLoss    = wins.Where(p => p < 0).DefaultIfEmpty(0).Average();

            // Uses the sample standard deviation with n - 1: for profits 10, 20 and 30 the mean is
            // 20, the deviation is 10 and the ratio is 2.00. A single trade leaves the ratio at 0.
            if (wins.Count > 1)
            {
                var mean = wins.Average();
                var stdev = Math.Sqrt(wins.Sum(p => (p - mean) * (p - mean)) / (wins.Count - 1));
                s.SharpeRatio = stdev > 0 ? mean / stdev : 0;
            }

            // Equity curve starts at the current account balance minus the net closed-trade
            // P&L, so that adding each trade in order ends at the current balance.
            var cumulative = (vm.Parent?.Balance ?? 0D) - s.NetProfit;
            // When Parent is null the balance term is 0, so the curve runs from minus NetProfit up
            // to 0 instead of ending at a real balance.
            var equity = cumulative;
            var peakEquity = equity;
            // The opening point uses the first trade's open time so the curve begins before any
            // result is booked.
            s.EquityCurve.Add((items[0].OpenTime, equity));
            foreach (var p in items)
            {
                // Each step adds the same net amount used for NetProfit, which keeps the last
                // point equal to the balance the start value was derived from.
                equity += p.ProfitLoss - p.Commission + p.Interest;
                if (equity > peakEquity) peakEquity = equity;
                var dd = peakEquity - equity;
                // Only a strictly larger drawdown replaces the record, so the percentage belongs
                // to the first time the maximum was reached. Start 1,000 with trades of +200 then
                // -300 gives equity 1,200 then 900, a 300 drawdown from a 1,200 peak, or 25%.
                if (dd > s.MaxDrawdownAbs)
                {
                    s.MaxDrawdownAbs = dd;
                    // A peak at or below zero yields 0% rather than a division by a non-positive
                    // peak.
                    s.MaxDrawdownPct = peakEquity > 0 ? 100.0 * dd / peakEquity : 0;
                }

                s.EquityCurve.Add((p.CloseTime ?? p.OpenTime, equity));
            }

            // Net profit over max drawdown; infinity when equity never fell below an earlier peak,
            // for example when every trade gains.
            s.RecoveryFactor = s.MaxDrawdownAbs > 0 ? s.NetProfit / s.MaxDrawdownAbs : Double.PositiveInfinity;

            // Streaks
            ComputeStreaks(wins, s);

            return s;
        }

        /// <summary>
        /// Splits the ordered profits into runs of consecutive positive and consecutive negative
        /// values; a zero ends both runs without starting one. For +5, +3, -2, 0, +4 the win runs
        /// are (2, 8) and (1, 4) and the loss run is (1, -2).
        /// </summary>
        private static void ComputeStreaks(List<Double> profits, HistoryStats s)
        {
            var winStreaks = new List<(Int32 Len, Double Sum)>();
            var lossStreaks = new List<(Int32 Len, Double Sum)>();

            Int32 curWinLen = 0;
            Double curWinSum = 0;
            Int32 curLossLen = 0;
            Double curLossSum = 0;

            // The flush helpers record the current run only if it has any length, then reset it,
            // so calling them with no run open changes nothing.
            void FlushWin()
            {
                if (curWinLen > 0) winStreaks.Add((curWinLen, curWinSum));
                curWinLen = 0; curWinSum = 0;
            }
            void FlushLoss()
            {
                if (curLossLen > 0) lossStreaks.Add((curLossLen, curLossSum));
                curLossLen = 0; curLossSum = 0;
            }

            foreach (var p in profits)
            {
                if (p > 0)
                {
                    // A win closes any open loss run first, so a win run and a loss run are never
                    // open at once.
                    FlushLoss();
                    curWinLen++;
                    curWinSum += p;
                }
                else if (p < 0)
                {
                    FlushWin();
                    curLossLen++;
                    curLossSum += p;
                }
                else
                {
                    FlushWin();
                    FlushLoss();
                }
            }
            // The final flush records runs that reach the end of the list.
            FlushWin();
            FlushLoss();

            if (winStreaks.Count > 0)
            {
                // OrderByDescending is stable, so among runs of equal length the earliest wins;
                // with runs (2, 8) and (1, 4) this picks length 2 with amount 8.
                var maxLen = winStreaks.OrderByDescending(w => w.Len).First();
                s.MaxConsecutiveWins = maxLen.Len;
                s.MaxConsecutiveWinsAmount = maxLen.Sum;

                // Picked separately by summed profit, so it can differ from the longest run: runs
                // (3, 30) and (1, 50) give a longest run of 3 but a maximal profit of 50 with
                // count 1.
                var maxSum = winStreaks.OrderByDescending(w => w.Sum).First();
                s.MaximalConsecutiveProfit = maxSum.Sum;
                s.MaximalConsecutiveProfitCount = maxSum.Len;

                // Mean length across all win runs, for example 1.5 for runs of 2 and 1.
                s.AverageConsecutiveWins = winStreaks.Average(w => w.Len);
            }

            if (lossStreaks.Count > 0)
            {
                var maxLen = lossStreaks.OrderByDescending(w => w.Len).First();
                s.MaxConsecutiveLosses = maxLen.Len;
                s.MaxConsecutiveLossesAmount = maxLen.Sum;

                // Loss sums are negative, so ascending order puts the deepest loss run first.
                var maxSum = lossStreaks.OrderBy(w => w.Sum).First();
                s.MaximalConsecutiveLoss = maxSum.Sum;
                s.MaximalConsecutiveLossCount = maxSum.Len;

                s.AverageConsecutiveLosses = lossStreaks.Average(w => w.Len);
            }
        }

        // ============================================================
        // HTML table helpers
        // ============================================================

        private static void AppendPositionsTable(StringBuilder sb, HistoryViewModel vm)
        {
            // Emits the HTML positions table in view model order; the strings from ClassifyClose
            // are used directly as the extra CSS classes sl and tp on the matching price cells.
            sb.Append("<div class=\"table-wrap\">\n");
            sb.Append("<table>\n<thead><tr>");
            foreach (var h in new[] { "Symbol", "Ticket", "Open Time", "Type", "Volume", "Open Price",
                                      "S/L", "T/P", "Close Time", "Close Price", "Commission", "Swap", "Profit", "Comment" })
                sb.Append("<th>").Append(Html(h)).Append("</th>");
            sb.Append("</tr></thead>\n<tbody>\n");

            foreach (var p in vm.PositionsItems)
            {
                var (slClass, tpClass) = ClassifyClose(p);

                sb.Append("<tr>");
                sb.Append("<td class=\"sym\">").Append(Html(p.SymbolName)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(p.Id).Append("</td>");
                sb.Append("<td>").Append(Html(FormatDate(p.OpenTime))).Append("</td>");
                sb.Append("<td>").Append(Html(p.Side.ToString())).Append("</td>");
                sb.Append("<td class=\"num\">").Append(p.Amount.ToString("F2", CultureInfo.InvariantCulture)).Append("</td>");
                // Prices are fixed at five decimals for every symbol, and FormatPrice blanks
                // levels that are null, zero or negative.
                sb.Append("<td class=\"num\">").Append(p.OpenPrice.ToString("F5", CultureInfo.InvariantCulture)).Append("</td>");
                sb.Append("<td class=\"num ").Append(slClass).Append("\">")
                  .Append(FormatPrice(p.StopLoss)).Append("</td>");
                sb.Append("<td class=\"num ").Append(tpClass).Append("\">")
                  .Append(FormatPrice(p.TakeProfit)).Append("</td>");
                sb.Append("<td>").Append(Html(FormatDate(p.CloseTime))).Append("</td>");
                sb.Append("<td class=\"num\">").Append(FormatPrice(p.ClosePrice)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(p.Commission.ToString("F2", CultureInfo.InvariantCulture)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(p.Interest.ToString("F2", CultureInfo.InvariantCulture)).Append("</td>");
                // Zero profit gets no colour class here, whereas the worksheet colours zero green.
                var pnlCls = p.ProfitLoss > 0 ? "pos" : p.ProfitLoss < 0 ? "neg" : String.Empty;
                sb.Append("<td class=\"num ").Append(pnlCls).Append("\">")
                  .Append(p.ProfitLoss.ToString("F2", CultureInfo.InvariantCulture)).Append("</td>");
                sb.Append("<td>").Append(Html(p.Comment ?? String.Empty)).Append("</td>");
                sb.Append("</tr>\n");
            }

            sb.Append("</tbody>\n</table>\n</div>\n");
        }

        private static void AppendDealsTable(StringBuilder sb, HistoryViewModel vm)
        {
            // Same columns as the deals worksheet; null commission and profit are shown as 0.00.
            sb.Append("<div class=\"table-wrap\">\n");
            sb.Append("<table>\n<thead><tr>");
            foreach (var h in new[] { "Symbol", "Deal", "Time", "Type", "Direction", "Volume", "Price", "S/L", "T/P",
                                      "Commission", "Profit", "Comment" })
                sb.Append("<th>").Append(Html(h)).Append("</th>");
            sb.Append("</tr></thead>\n<tbody>\n");

            foreach (var d in vm.DealsItems)
            {
                sb.Append("<tr>");
                sb.Append("<td class=\"sym\">").Append(Html(d.SymbolName)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(d.Ticket).Append("</td>");
                sb.Append("<td>").Append(Html(FormatDate(d.DateTime))).Append("</td>");
                sb.Append("<td>").Append(Html(d.Type.ToString())).Append("</td>");
                sb.Append("<td>").Append(Html(d.Side?.ToString() ?? String.Empty)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(d.Amount.ToString("F2", CultureInfo.InvariantCulture)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(FormatPrice(d.OpenPrice)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(FormatPrice(d.StopLoss)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(FormatPrice(d.TakeProfit)).Append("</td>");
                sb.Append("<td class=\"num\">").Append((d.Commission ?? 0).ToString("F2", CultureInfo.InvariantCulture)).Append("</td>");
                var pnl = d.ProfitLoss ?? 0;
                var pnlCls = pnl > 0 ? "pos" : pnl < 0 ? "neg" : String.Empty;
                sb.Append("<td class=\"num ").Append(pnlCls).Append("\">")
                  .Append(pnl.ToString("F2", CultureInfo.InvariantCulture)).Append("</td>");
                sb.Append("<td>").Append(Html(d.Comment ?? "")).Append("</td>");
                sb.Append("</tr>\n");
            }

            sb.Append("</tbody>\n</table>\n</div>\n");
        }

        private static void AppendOrdersTable(StringBuilder sb, HistoryViewModel vm)
        {
            // Orders table with the same columns and order as the orders worksheet; status and
            // comment text are escaped and blank when null.
            sb.Append("<div class=\"table-wrap\">\n");
            sb.Append("<table>\n<thead><tr>");
            foreach (var h in new[] { "Symbol", "Order", "Time", "Type", "Direction", "Volume", "Price", "S/L", "T/P", "Status", "Comment" })
                sb.Append("<th>").Append(Html(h)).Append("</th>");
            sb.Append("</tr></thead>\n<tbody>\n");

            foreach (var o in vm.OrdersItems)
            {
                sb.Append("<tr>");
                sb.Append("<td class=\"sym\">").Append(Html(o.SymbolName)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(o.Ticket).Append("</td>");
                sb.Append("<td>").Append(Html(FormatDate(o.DateTime))).Append("</td>");
                sb.Append("<td>").Append(Html(o.Type.ToString())).Append("</td>");
                sb.Append("<td>").Append(Html(o.Side?.ToString() ?? String.Empty)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(o.Amount.ToString("F2", CultureInfo.InvariantCulture)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(FormatPrice(o.OpenPrice)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(FormatPrice(o.StopLoss)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(FormatPrice(o.TakeProfit)).Append("</td>");
                sb.Append("<td>").Append(Html(o.Status ?? "")).Append("</td>");
                sb.Append("<td>").Append(Html(o.Comment ?? "")).Append("</td>");
                sb.Append("</tr>\n");
            }

            sb.Append("</tbody>\n</table>\n</div>\n");
        }

        private static void AppendSltpTable(StringBuilder sb, HistoryViewModel vm)
        {
            // HTML form of the SL/TP change list; unlike the worksheet, its Stop Loss and Take
            // Profit cells carry no colour class, and only the profit cell is coloured.
            sb.Append("<div class=\"table-wrap\">\n");
            sb.Append("<table>\n<thead><tr>");
            foreach (var h in new[] { "Symbol", "Ticket", "Time", "Type", "Direction", "Volume",
                                      "Stop Loss", "Take Profit", "Profit/Loss", "Comment" })
                sb.Append("<th>").Append(Html(h)).Append("</th>");
            sb.Append("</tr></thead>\n<tbody>\n");

            foreach (var s in vm.SLTPItems)
            {
                sb.Append("<tr>");
                sb.Append("<td class=\"sym\">").Append(Html(s.SymbolName)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(s.Ticket).Append("</td>");
                sb.Append("<td>").Append(Html(FormatDate(s.DateTime))).Append("</td>");
                sb.Append("<td>").Append(Html(s.Type.ToString())).Append("</td>");
                sb.Append("<td>").Append(Html(s.Side?.ToString() ?? String.Empty)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(s.Amount.ToString("F2", CultureInfo.InvariantCulture)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(FormatPrice(s.StopLoss)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(FormatPrice(s.TakeProfit)).Append("</td>");
                var pnl = s.ProfitLoss ?? 0;
                var pnlCls = pnl > 0 ? "pos" : pnl < 0 ? "neg" : String.Empty;
                sb.Append("<td class=\"num ").Append(pnlCls).Append("\">")
                  .Append(pnl.ToString("F2", CultureInfo.InvariantCulture)).Append("</td>");
                sb.Append("<td>").Append(Html(s.Comment ?? "")).Append("</td>");
                sb.Append("</tr>\n");
            }

            sb.Append("</tbody>\n</table>\n</div>\n");
        }

        private static void AppendTxTable(StringBuilder sb, HistoryViewModel vm)
        {
            // The colgroup gives fixed CSS widths to the first four columns, leaving Comment the
            // remaining width, where it may wrap at any point.
            sb.Append("<div class=\"table-wrap\">\n");
            sb.Append("<table class=\"tx-table\">\n");
            sb.Append("<colgroup>")
              .Append("<col class=\"tx-time\"><col class=\"tx-ticket\"><col class=\"tx-type\"><col class=\"tx-amount\"><col class=\"tx-comment\">")
              .Append("</colgroup>\n");
            sb.Append("<thead><tr>");
            sb.Append("<th>Time</th>");
            // The Ticket and Amount headers take the num class so they right-align with their
            // values.
            sb.Append("<th class=\"num\">Ticket</th>");
            sb.Append("<th>Type</th>");
            sb.Append("<th class=\"num\">Amount</th>");
            sb.Append("<th>Comment</th>");
            sb.Append("</tr></thead>\n<tbody>\n");

            foreach (var t in vm.TransactionsItems)
            {
                sb.Append("<tr>");
                sb.Append("<td>").Append(Html(FormatDate(t.DateTime))).Append("</td>");
                sb.Append("<td class=\"num\">").Append(t.Ticket).Append("</td>");
                sb.Append("<td>").Append(Html(t.Type.ToString())).Append("</td>");
                sb.Append("<td class=\"num\">").Append(t.Amount.ToString("F2", CultureInfo.InvariantCulture)).Append("</td>");
                sb.Append("<td class=\"comment\">").Append(Html(t.Comment ?? "")).Append("</td>");
                sb.Append("</tr>\n");
            }

            sb.Append("</tbody>\n</table>\n</div>\n");
        }

        /// <summary>Marks a closed position cell when its ClosePrice sits at the SL/TP level — that's our signal it closed via hit, not manually.</summary>
        private static (String SlClass, String TpClass) ClassifyClose(HistoryPosition p)
        {
            // A null close price means no classification. The tolerance is 0.01% of the close with
            // a floor of 0.00001: a close at 1.10000 gives 0.00011, so a stop at 1.10010 counts as
            // hit; for a close of 0.05 the floor applies.
            if (p.ClosePrice is not Double c) return (String.Empty, String.Empty);
            var tol = Math.Max(Math.Abs(c) * 0.0001, 0.00001);

            // Levels that are null, zero or negative are ignored, matching how FormatPrice and
            // SetOptionalPrice hide them.
            var tpHit = p.TakeProfit is Double tp && tp > 0 && Math.Abs(c - tp) <= tol;
            var slHit = p.StopLoss is Double sl && sl > 0 && Math.Abs(c - sl) <= tol;

            return (slHit ? "sl" : String.Empty, tpHit ? "tp" : String.Empty);
        }

        /// <summary>
        /// Null dates become an empty string; invariant culture keeps the year-first, 24-hour
        /// pattern the same on any locale.
        /// </summary>
        private static String FormatDate(DateTime? dt) =>
            dt?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? String.Empty;

        /// <summary>
        /// Both overloads blank zero and negative prices as well as nulls, and print five decimals
        /// otherwise.
        /// </summary>
        private static String FormatPrice(Double? v) =>
            v is Double d && d > 0 ? d.ToString("F5", CultureInfo.InvariantCulture) : String.Empty;

        private static String FormatPrice(Double v) =>
            v > 0 ? v.ToString("F5", CultureInfo.InvariantCulture) : String.Empty;

        /// <summary>
        /// Escapes the four characters that can break element content or a double-quoted attribute;
        /// null or empty input returns an empty string, so callers can pass nullable values
        /// directly.
        /// </summary>
        private static String Html(String? s)
        {
            if (String.IsNullOrEmpty(s)) return String.Empty;
            // & must be replaced first; replacing it later would turn the &lt; produced here into
            // &amp;lt;.
            return s
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }

        // ============================================================
        // Branding (sourced from current license + server selection)
        // ============================================================

        /// <summary>Values embedded in XLSX/HTML report headers and footers.</summary>
        private sealed record ReportBranding(
            String BrandName,
            String CompanyName,
            String ServerName,
            String Website,
            String SupportEmail,
            String ContactNumber,
            String LogoUrl,
            String Copyright);

        /// <summary>
        /// Builds report header/footer strings from the signed-in company, the company catalog
        /// and the selected server, falling back to app branding. Not user-tunable.
        /// </summary>
        private static ReportBranding ResolveReportBranding()
        {
            // Reads the authentication and repository singletons at call time, so the result
            // follows whatever they hold when the export runs.
            var auth = AuthenticationService.Instance;
            // Report branding comes from the signed-in company and its catalog entry;
            // app branding fills in when the catalog lookup has no match.
            var authCompany = auth.CompanyName?.Trim();
            var companies = CompaniesRepository.Instance;
            CompanyInfo? officialCompany = null;
            if (!String.IsNullOrWhiteSpace(authCompany))
            {
                // The repository's own name lookup is tried first; if it finds nothing, every
                // company is scanned with trimmed, case-insensitive comparison, so " alpha " and
                // "Alpha" match.
                officialCompany = companies.GetCompanyByName(authCompany);
                if (officialCompany == null)
                {
                    officialCompany = companies.GetAllCompanies()
                        .FirstOrDefault(c => String.Equals(c.CompanyName?.Trim(), authCompany, StringComparison.OrdinalIgnoreCase));
                }
            }

            // The brand name is the signed-in company as given, while the company line below
            // prefers the catalog entry's spelling of the name.
            var brandName = !String.IsNullOrWhiteSpace(authCompany)
                ? authCompany
                : Brand.DisplayName;

            // The company falls back from the catalog name to the signed-in name, then to the
            // app's legal name, or to Brand.Company when no legal name is set.
            var reportCompany = FirstNonEmpty(
                officialCompany?.CompanyName,
                authCompany,
                String.IsNullOrWhiteSpace(Brand.LegalName) ? Brand.Company : Brand.LegalName);

            // A dash is shown when neither a selected server nor a default server is available.
            var serverName = !String.IsNullOrWhiteSpace(auth.SelectedServer)
                ? auth.SelectedServer
                : (String.IsNullOrWhiteSpace(Brand.DefaultServer) ? "—" : Brand.DefaultServer);

            // Contact fields prefer the company catalog, then app branding.
            var website = FirstNonEmpty(
                officialCompany?.WebsiteUrl,
                Brand.Website);
            // Contact fields skip the signed-in step and go straight from the catalog to app
            // branding, so they can end up blank; both builders then leave them out.
            var supportEmail = FirstNonEmpty(
                officialCompany?.Email,
                Brand.SupportEmail);
            var contactNumber = FirstNonEmpty(
                officialCompany?.ContactNumber,
                Brand.ContactNumber);
            var logoUrl = FirstNonEmpty(
                officialCompany?.LogoUrl,
                Brand.LogoUrl);

            var copyright = FirstNonEmpty(
                officialCompany?.Copyrights,
                Brand.Copyright,
                $"© {DateTime.Now.Year} {brandName}");

            return new ReportBranding(
                BrandName: brandName,
                CompanyName: reportCompany,
                ServerName: serverName,
                Website: website,
                SupportEmail: supportEmail,
                ContactNumber: contactNumber,
                LogoUrl: logoUrl,
                Copyright: copyright);
        }

        /// <summary>
        /// Returns the first candidate that is not null, empty or whitespace, unchanged and
        /// untrimmed; when all are blank the result is an empty string, never null.
        /// </summary>
        private static String FirstNonEmpty(params String?[] candidates)
        {
            foreach (var c in candidates)
            {
                if (!String.IsNullOrWhiteSpace(c)) return c;
            }
            return String.Empty;
        }

        /// <summary>
        /// Looks for the template beside the executable under Assets/Templates; a missing file or a
        /// read error returns null, which sends BuildHtmlAsync to the inline page.
        /// </summary>
        private static String? LoadHtmlTemplate()
        {
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Templates", "HistoryReport.html");
                // Exists and ReadAllText are separate calls, so a file removed or locked between
                // them ends in the catch and the method returns null.
                if (File.Exists(path)) return File.ReadAllText(path);
            }
            catch (Exception)
            {
                // section renders with built-in inline CSS; export still succeeds
            }
            return null;
        }

        /// <summary>Embedded CSS — kept here so the exported file is fully self-contained.</summary>
        private static String Css() => @"<style>
:root {
  /* Palette */
  --bg: #f4f6fb; --fg: #0f1a2e; --muted: #6e7686;
  --card: #ffffff; --border: #e3e7ef; --soft: #eef1f8;
  --accent: #3d7dff; --accent-soft: rgba(61,125,255,.10);
  --pos: #1f9d55; --neg: #c0392b;
  --tp-bg: rgba(91,186,89,.18); --sl-bg: rgba(227,40,43,.18);
  --shadow: 0 1px 2px rgba(15,26,46,.04), 0 8px 24px rgba(15,26,46,.06);

  /* Spacing scale — only these eight steps appear anywhere in the doc */
  --s-1: 4px; --s-2: 8px; --s-3: 12px; --s-4: 16px;
  --s-5: 20px; --s-6: 24px; --s-7: 32px; --s-8: 40px;

  /* Type scale */
  --fs-cap: 11px; --fs-sm: 12px; --fs-md: 13px; --fs-lg: 14px;
  --fs-h3: 16px; --fs-h2: 20px; --fs-h1: 28px; --fs-kpi: 24px;
  --lh-tight: 1.2; --lh-base: 1.55;

  /* Geometry */
  --r-sm: 8px; --r-lg: 12px;
  --page-pad: var(--s-4);
  --page-max: 1520px;
}

* { box-sizing: border-box; }
html, body { margin: 0; background: var(--bg); color: var(--fg);
  font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, 'Helvetica Neue', Arial, sans-serif;
  font-size: var(--fs-md); line-height: var(--lh-base); -webkit-font-smoothing: antialiased; }
a { color: var(--accent); text-decoration: none; }
a:hover { text-decoration: underline; }

/* Top-level blocks share one content column. Sections that paint a
   full-width band (header/footer) keep their bg edge-to-edge but
   constrain their inner content to the same column. */
.summary, .chart-card, main {
  max-width: var(--page-max); margin-left: auto; margin-right: auto;
  padding-left: var(--page-pad); padding-right: var(--page-pad);
}
.report-header { padding: var(--s-7) var(--page-pad) var(--s-6); }
.report-header > .brand, .report-header > .identity {
  max-width: var(--page-max); margin-left: auto; margin-right: auto;
}
footer { padding: var(--s-5) var(--page-pad) var(--s-6); }

/* Type scale */
h1 { font-size: var(--fs-h1); font-weight: 800; letter-spacing: -.4px;
  margin: 0 0 var(--s-1) 0; line-height: var(--lh-tight); }
h2 { font-size: var(--fs-h2); font-weight: 700; letter-spacing: -.2px;
  margin: 0; line-height: var(--lh-tight); }
.muted { color: var(--muted); }

/* ── Header ─────────────────────────────────────────── */
.report-header { background: linear-gradient(135deg,#fff 0%,var(--bg) 100%);
  border-bottom: 1px solid var(--border); }
.report-header .brand { display: flex; gap: var(--s-5); align-items: center; }
.logo { height: 56px; width: auto; object-fit: contain; }
.brand-text .eyebrow { color: var(--muted); font-size: var(--fs-cap);
  text-transform: uppercase; letter-spacing: .12em; font-weight: 700;
  margin-bottom: var(--s-1); }
.brand .sub { color: var(--muted); font-size: var(--fs-sm); margin-top: var(--s-1); }

.identity { display: grid; grid-template-columns: repeat(auto-fit, minmax(240px, 1fr));
  gap: var(--s-1) var(--s-7); margin-top: var(--s-5); padding: var(--s-4) var(--s-5);
  background: var(--soft); border: 1px solid var(--border); border-radius: var(--r-sm);
  font-size: var(--fs-sm); }
.identity > div { display: flex; gap: var(--s-3); padding: var(--s-1) 0; align-items: baseline; }
.identity dt { color: var(--muted); min-width: 92px; font-weight: 600; margin: 0; }
.identity dd { margin: 0; font-weight: 700; color: var(--fg); }

/* ── KPI cards ──────────────────────────────────────── */
.summary { display: grid; grid-template-columns: repeat(auto-fit, minmax(170px, 1fr));
  gap: var(--s-4); padding: var(--s-6) 0 0; }
.kpi { background: var(--card); border: 1px solid var(--border); border-radius: var(--r-lg);
  padding: var(--s-5); box-shadow: var(--shadow);
  display: flex; flex-direction: column; gap: var(--s-2);
  position: relative; overflow: hidden; min-height: 112px; min-width: 0; }
.kpi::after { content: ''; position: absolute; left: 0; top: 0;
  width: var(--s-1); height: 100%; background: var(--accent); }
.kpi.pos::after { background: var(--pos); }
.kpi.neg::after { background: var(--neg); }
.kpi span { color: var(--muted); font-size: var(--fs-cap);
  text-transform: uppercase; letter-spacing: .08em; font-weight: 700; }
.kpi b { font-size: clamp(20px, 2.5vw, 34px); font-weight: 800; letter-spacing: -.2px;
  font-variant-numeric: tabular-nums; line-height: 1.1; white-space: nowrap;
  overflow: hidden; text-overflow: ellipsis; display: block; min-width: 0; }
.kpi .kpi-value { font-variant-numeric: tabular-nums; }
.kpi .kpi-suffix { font-size: .72em; margin-left: .24em; opacity: .95; font-weight: 800; }
.kpi.kpi-total-trades b { font-size: clamp(16px, 2.1vw, 30px); }
.kpi.pos b { color: var(--pos); }
.kpi.neg b { color: var(--neg); }

/* ── Section card (shared shell for every block under main) ── */
.section { background: var(--card); border: 1px solid var(--border);
  border-radius: var(--r-lg); padding: var(--s-5); box-shadow: var(--shadow); overflow: visible; }
.section-title { display: flex; align-items: baseline; gap: var(--s-3);
  margin-bottom: var(--s-4); padding-bottom: var(--s-3);
  border-bottom: 1px solid var(--border); }
.section-title h2 { margin: 0; }
.section-title .muted { font-size: var(--fs-sm); }

main { padding: var(--s-6) 0 var(--s-8); display: flex;
  flex-direction: column; gap: var(--s-5); }

/* ── Equity chart ───────────────────────────────────── */
.chart-card { padding: var(--s-5); background: var(--card);
  border: 1px solid var(--border); border-radius: var(--r-lg); box-shadow: var(--shadow); }
.equity-head { display: flex; gap: var(--s-5); align-items: baseline; margin-bottom: var(--s-3); }
.equity-metric { display: flex; gap: var(--s-2); align-items: baseline; }
.equity-metric span { color: var(--muted); font-size: var(--fs-sm); font-weight: 600; }
.equity-metric b { font-size: var(--fs-lg); font-weight: 800; font-variant-numeric: tabular-nums; }
.equity-svg { width: 100%; height: auto; display: block; }
.equity-svg .grid { stroke: rgba(110,118,134,.18); stroke-width: 1; stroke-dasharray: 3 3; }
.equity-svg .grid-v { stroke: rgba(110,118,134,.12); stroke-width: 1; stroke-dasharray: 2 4; }
.equity-svg .chart-frame { fill: none; stroke: rgba(19,30,49,.28); stroke-width: 1; }
.equity-svg .plot-bg { fill: rgba(61,125,255,.04); stroke: rgba(61,125,255,.18); }
.equity-svg .area-fill { fill: url(#areaGrad); stroke: none; }
.equity-svg .line-glow { fill: none; stroke: rgba(61,125,255,.22); stroke-width: 8; stroke-linecap: round; stroke-linejoin: round; }
.equity-svg .line-main { fill: none; stroke: #3d7dff; stroke-width: 2.6; stroke-linecap: round; stroke-linejoin: round; }
.equity-svg .line-peak { fill: none; stroke: rgba(38,47,67,.55); stroke-width: 1.5; stroke-dasharray: 5 4; stroke-linecap: round; }
.equity-svg .last-ring { fill: rgba(61,125,255,.14); stroke: none; }
.equity-svg .last-dot { fill: #3d7dff; stroke: #fff; stroke-width: 2; }
.equity-svg .axis { fill: var(--muted); font-size: 10px; font-family: inherit; }
.equity-svg .axis-right { font-size: 10px; }
.equity-svg .last-value { fill: #1d2f59; font-size: 11px; font-weight: 700; }
.chart-empty { color: var(--muted); padding: var(--s-7); text-align: center;
  font-size: var(--fs-sm); }

/* ── Tables ─────────────────────────────────────────── */
.table-wrap { width: 100%; max-width: 100%; overflow-x: auto; overflow-y: hidden;
  padding-bottom: var(--s-1); scrollbar-gutter: stable both-edges; }
table { width: max-content; min-width: 100%; border-collapse: separate; border-spacing: 0;
  border-radius: var(--r-sm); overflow: hidden;
  border: 1px solid var(--border); font-size: var(--fs-md); }
thead th { background: var(--soft); color: #444c56;
  font-weight: 700; font-size: var(--fs-cap);
  text-transform: uppercase; letter-spacing: .04em;
  text-align: left; padding: var(--s-3) var(--s-3);
  border-bottom: 1px solid var(--border); white-space: nowrap; }
tbody td { padding: var(--s-2) var(--s-3);
  border-bottom: 1px solid rgba(227,231,239,.7); vertical-align: middle; }
tbody tr:last-child td { border-bottom: none; }
tbody tr:nth-child(even) { background: rgba(238,241,248,.5); }
tbody tr:hover { background: var(--accent-soft); }
th.num { text-align: right; }
td.num { text-align: right; font-variant-numeric: tabular-nums;
  font-feature-settings: 'tnum'; white-space: nowrap; }
td.sym { font-weight: 700; letter-spacing: -.2px; }
table.tx-table { table-layout: auto; }
table.tx-table col.tx-time { width: 170px; }
table.tx-table col.tx-ticket { width: 130px; }
table.tx-table col.tx-type { width: 130px; }
table.tx-table col.tx-amount { width: 130px; }
table.tx-table td.comment { white-space: normal; overflow-wrap: anywhere; }
td.tp { background: var(--tp-bg); color: var(--pos); font-weight: 700; }
td.sl { background: var(--sl-bg); color: var(--neg); font-weight: 700; }
td.pos { color: var(--pos); font-weight: 700; }
td.neg { color: var(--neg); font-weight: 700; }

/* ── Totals bar (Positions footer) ──────────────────── */
.totals { margin-top: var(--s-3); display: grid;
  grid-template-columns: repeat(auto-fit, minmax(160px, 1fr));
  gap: var(--s-2); padding: var(--s-3) var(--s-4);
  background: var(--soft); border: 1px solid var(--border);
  border-radius: var(--r-sm); }
.totals div { display: flex; flex-direction: column; gap: var(--s-1); }
.totals span { color: var(--muted); font-size: var(--fs-cap);
  text-transform: uppercase; letter-spacing: .06em; font-weight: 700; }
.totals b { font-size: var(--fs-lg); font-weight: 700;
  font-variant-numeric: tabular-nums; }
.totals div.pos b { color: var(--pos); }
.totals div.neg b { color: var(--neg); }

/* ── Account summary ────────────────────────────────── */
.account-grid { display: grid;
  grid-template-columns: repeat(auto-fit, minmax(200px, 1fr)); gap: var(--s-3); }
.account-row { padding: var(--s-3) var(--s-4); background: var(--soft);
  border: 1px solid var(--border); border-radius: var(--r-sm);
  display: flex; flex-direction: column; gap: var(--s-1); }
.account-row span { color: var(--muted); font-size: var(--fs-cap);
  text-transform: uppercase; letter-spacing: .06em; font-weight: 700; }
.account-row b { font-size: var(--fs-h3); font-weight: 800;
  font-variant-numeric: tabular-nums; }
.account-row.pos b { color: var(--pos); }
.account-row.neg b { color: var(--neg); }

/* ── Results stats grid ─────────────────────────────── */
.results-grid { display: grid;
  grid-template-columns: repeat(auto-fit, minmax(280px, 1fr));
  gap: 0 var(--s-5); }
.stat { display: flex; justify-content: space-between; align-items: baseline;
  padding: var(--s-2) var(--s-3);
  border-bottom: 1px dashed var(--border); }
.stat span { color: var(--muted); font-size: var(--fs-sm); }
.stat b { font-weight: 700; font-variant-numeric: tabular-nums;
  font-size: var(--fs-md); }
.stat.pos b { color: var(--pos); }
.stat.neg b { color: var(--neg); }

footer { display: flex; justify-content: space-between; gap: var(--s-4);
  padding-top: var(--s-5); padding-bottom: var(--s-6);
  color: var(--muted); font-size: var(--fs-sm);
  border-top: 1px solid var(--border); background: var(--card); }

/* ── Dark mode ──────────────────────────────────────── */
@media (prefers-color-scheme: dark) {
  :root { --bg: #0d121a; --fg: #e8ecf3; --muted: #8993a8;
    --card: #141a24; --border: #243043; --soft: #1a2230;
    --accent-soft: rgba(92,146,255,.12);
    --shadow: 0 1px 2px rgba(0,0,0,.3), 0 8px 24px rgba(0,0,0,.35); }
  .report-header { background: linear-gradient(135deg,#161d29 0%,#0d121a 100%); }
  thead th { background: #1d2433; color: #c9d2e3; }
  tbody tr:nth-child(even) { background: rgba(36,48,67,.35); }
}

/* ── Responsive ─────────────────────────────────────── */
@media (max-width: 720px) {
  :root { --page-pad: var(--s-3); }
  h1 { font-size: 22px; }
  .kpi b { font-size: var(--fs-h2); }
}

@media print {
  body { background: white; }
  .kpi, .section { box-shadow: none; break-inside: avoid; }
  thead { display: table-header-group; }
  tr { page-break-inside: avoid; }
}
</style>
";
    }
}
