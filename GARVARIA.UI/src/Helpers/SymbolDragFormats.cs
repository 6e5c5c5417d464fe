namespace GARVARIA.UI.Helpers;

/// <summary>
/// Data format identifiers used when dragging a symbol row out of MarketWatch
/// and dropping it onto a chart area or the toolbar.
/// </summary>
public static class SymbolDragFormats
{
    /// <summary>
    /// Custom drag format keys; drop targets must check the same strings, so changing them breaks
    /// drag and drop.
    /// </summary>
    public const string MarketSymbol = "com.fenvevan.unicorntrader.marketsymbol";
    public const string SymbolName = "com.fenvevan.unicorntrader.symbolname";
    public const string SymbolId = "com.fenvevan.unicorntrader.symbolid";
}
