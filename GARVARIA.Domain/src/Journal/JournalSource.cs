using Avalonia.Media;

namespace GARVARIA.Domain.Journal
{
    /// <summary>
    /// Zdroj záznamu v Denníku.
    /// </summary>
    public enum JournalSource
    {
        /// <summary>Otvorenie/zatvorenie spojenia, reconnecty.</summary>
        Network,
        /// <summary>Alert triggered.</summary>
        Alert,
        /// <summary>Dáta z feedu, uloženie rámca.</summary>
        HistoryBase,
        /// <summary>Uloženie rámca zo všetkých zdrojov.</summary>
        Experts,
        /// <summary>Indikátory pod charton a toolbar, vrstva jednotlivého multi-indikátora.</summary>
        Indicator,
        /// <summary>Aktivity a akcie pod zostavou indikátorov, indexov a protistrán.</summary>
        Terminal,
        /// <summary>Vstup do UniPrimu, uloženie účtu a nastavenia, výpadky a zmeny stránok.</summary>
        System,
        /// <summary>Aktivity a akcie pod rejstríkom obchodov.</summary>
        Trades,
        Connection = Network,
        Trade = Trades,
        Trading = Trades,
        UI,
        Core,
        General,
        Error,
        TodaysTrades,
        OrderOpened,
        OrderModified,
        OrderClosed,
        OrderCancelled,
        ExtendedTradeClosed,
        ExtendedEditWindowError,
        Bar,
        ApiError
    }
}
