/*
 * Declares plain value enums for the tool-window view models: navigator entries, history filters,
 * terminal tabs, spec icon kinds, order-ticket settings and market-watch columns. No member has an
 * explicit number, so each one's integer value is its position counted from zero.
 */
namespace GARVARIA.UI.ViewModels;


  /// <summary>
  /// None comes first, so an unset NavigatorItemType field reads as None.
  /// </summary>
  public enum NavigatorItemType
    {
        None,
        RealAccount,
        ClientName,
        Indicator,
        ExpertAdvisor,
        Script
    }

    /// <summary>
    /// None is value zero, so a default PeriodPreset means no preset is chosen.
    /// </summary>
    public enum PeriodPreset
    {
        None,
        Today,
        Last3Days,
        LastWeek,
        LastMonth,
        Last3Months,
        Last6Months,
        EntireHistory
    }

    /// <summary>
    /// Inserting or reordering tabs shifts the integer value of every later tab, which matters
    /// wherever these values are cast or stored as numbers.
    /// </summary>
    public enum TerminalTab { Trade, FixedTrade, NetTrade, History, Mailbox, News, Journal, Alerts, Calendar, Exposure, Articles, UniStore }
    public enum HistoryType { All, Deals, Positions, Orders, SLTP, Transactions, DealsOrders }
    public enum SpecIconKind { None, Enum, Integer, Fraction, Text, Calendar }
    // ── Order Ticket Enums ──

    /// <summary>Order placement mode — Market execution vs pending order vs modify position.</summary>
    public enum OrderMode
    {
        Market,
        PendingOrder,
        ModifyPosition,
        /// <summary>
        /// MarketExecution is a separate value from Market, so a check against Market alone does
        /// not match it.
        /// </summary>
        MarketExecution
    }

    /// <summary>Type of pending order to place.</summary>
    public enum PendingOrderType
    {
        BuyLimit,
        SellLimit,
        BuyStop,
        SellStop,
        BuyStopLimit,
        SellStopLimit
    }

    /// <summary>Order expiration policy.</summary>
    public enum ExpirationType
    {
        GTC,        // Good-Til-Canceled
        Day,        // Good for current trading day
        Specified   // Expires at a specified date/time
    }

    public enum MarketWatchColumn
    {
        Bid, Ask, High, Low, Time, Spread, Volume, DailyChange, Source,
        TickSize, TickValue, FaceValue, AccruedInterest,
        InitialMargin, MaintenanceMargin, InitialBuyMargin, InitialSellMargin,
        LowerLimit, UpperLimit, SettlementPrice,
        VolumeHigh, VolumeLow, Deals, DealsVolume, Turnover, OpenInterest,
        BuyOrders, BuyVolume, SellOrders, SellVolume,
        OpenPrice, ClosePrice, AverageWeightedPrice,
        Volatility, TheoreticalPrice,
        Delta, Theta, Gamma, Vega, Rho, Omega, Sensitivity
    }
