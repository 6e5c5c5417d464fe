using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Chart.Models;

/// <summary>
/// 历史交易记录项，用于在图表上绘制进出场线条
/// </summary>
public class TradeHistoryItem
{
    /// <summary>开仓时对应的K线索引</summary>
    public int OpenCandleIndex { get; set; }
    /// <summary>平仓时对应的K线索引</summary>
    public int CloseCandleIndex { get; set; }
    /// <summary>开仓价格</summary>
    public double OpenPrice { get; set; }
    /// <summary>平仓价格</summary>
    public double ClosePrice { get; set; }
    /// <summary>交易方向</summary>
    public bool IsBuy { get; set; }
    /// <summary>标的名称</summary>
    public string SymbolName { get; set; } = string.Empty;
    /// <summary>交易量</summary>
    public double Amount { get; set; }
    /// <summary>盈亏金额</summary>
    public double ProfitLoss { get; set; }
    /// <summary>是否为当前持仓（未平仓）</summary>
    public bool IsOpenPosition { get; set; }
    /// <summary>持仓票据ID（用于状态栏显示与绘制一致的浮动盈亏）</summary>
    public TicketId PositionTicket { get; set; }
}
