/*
 * Lists the five sections a trade history report can show.
 */
namespace GARVARIA.UI.Services;

public enum HistoryReportSection
{
    Positions,
    Deals,
    Orders,
    SLTP,
    Transactions
}
