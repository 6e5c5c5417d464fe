/*
 * Holds the live quote and contract data for one traded symbol and raises PropertyChanged so that
 * bound views redraw. Values arrive in three ways. Ordinary setters notify at once. The Set...Fast
 * methods write a field and set a bit in _dirtyFlags, and EndUpdate turns those bits into
 * notifications when the outermost BeginUpdate/EndUpdate pair closes. The Silent methods and
 * SetValuesWithoutNotification write fields with no notification at all, and
 * ForceRefreshAllProperties can announce them afterwards. The ...Text, Spread and DailyChange
 * display properties are computed in their getters from stored numbers and Digits. A static theme
 * service supplies default text colors.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using GARVARIA.Domain.Interface;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Domain.Models;

/// <summary>
/// Every notification names its property by a string literal, so renaming a property means changing
/// that string in its setter, in EndUpdate and in ForceRefreshAllProperties, or bindings stop
/// hearing about it.
/// </summary>
public class MarketSymbol : INotifyPropertyChanged
{
    // ═══════════════════════════════════════════════════════════
    // ★ v2.9.9: 디스패치 통합(SymbolBatchUpdateDispatcher)을 위한 배치 지원
    // ═══════════════════════════════════════════════════════════
    // 디스패치 사이클 내에서 Set*Fast() 호출로 갱신된 속성들의 PropertyChanged는
    // EndUpdate() 시 한 번에 발화된다. UpdateDepth=0 이면 기존과 동일하게 즉시 발화.
    //
    // 이 비트맵 기반 지연 발화는 Package 변경 없이 MarketSymbol 하위 레이어에서 동작하여
    // 변경 위험을 최소화하면서 동시에 비대칭 발화(Bid 발화, High 미발화) 문제와
    // 발화 누락 문제를 원천 해결한다.
    private const uint DirtyBid = 1u << 0;
    /// <summary>
    /// Each flag occupies its own bit of the uint _dirtyFlags, so at most 32 flags fit and bits 0
    /// to 20 are in use; a new flag needs a free bit, a Fast setter that sets it and a branch in
    /// EndUpdate that raises its names.
    /// </summary>
    private const uint DirtyAsk = 1u << 1;
    private const uint DirtyHigh = 1u << 2;
    private const uint DirtyLow = 1u << 3;
    private const uint DirtyBidColor = 1u << 4;
    private const uint DirtyAskColor = 1u << 5;
    private const uint DirtyHighColor = 1u << 6;
    private const uint DirtyLowColor = 1u << 7;
    private const uint DirtyTimeText = 1u << 8;
    private const uint DirtyTimeColor = 1u << 9;
    private const uint DirtySpread = 1u << 10;
    private const uint DirtyLast = 1u << 11;
    private const uint DirtyBidHigh = 1u << 12;
    private const uint DirtyBidLow = 1u << 13;
    private const uint DirtyAskHigh = 1u << 14;
    private const uint DirtyAskLow = 1u << 15;
    private const uint DirtyLastTickReceived = 1u << 16;
    private const uint DirtySymbolIconBg = 1u << 17;
    private const uint DirtyDailyChange = 1u << 18;
    // v6.1: 심볼명 박스 high/low 변경 플래시 배경색
    private const uint DirtySymbolNameFlashBg = 1u << 19;
    // v6.2: 가격 방향 아이콘 실시간 갱신
    private const uint DirtyPriceDirection = 1u << 20;

    // v6.3: HoverPopup 시세 표시용 TrendUp/TrendDown 아이콘(Lucide)
    private const string UpTrendPathData = "M14.5 3.5L8.5 9.5L6 7L1.5 11.5 M14.5 7.5V3.5H10.5";
    /// <summary>
    /// PriceDirectionPathData returns the up path for a direction of zero or more, so this path is
    /// shown only when the direction is negative.
    /// </summary>
    private const string DownTrendPathData = "M14.5 12L8.5 6L6 8.5L1.5 4 M14.5 8V12H10.5";

    /// <summary>
    /// One static reference is shared by all instances and stays null until SetThemeService is
    /// called, which is why the constructor and UpdateDefaultColors check it before use.
    /// </summary>
    private static IThemeService _themeService;

    // ===== 백킹 필드 =====
    private double _accruedInterest;
    private double _ask, _askHigh, _askLow;
    private double _averageWeightedPrice;
    private double _bid, _bidHigh, _bidLow;
    private long _buyOrders;
    private double _buyVolume;
    private double _closePrice;
    private long _deals;
    private double _dealsVolume;
    private double _delta;
    /// <summary>
    /// Collects the Dirty bits set by the Fast setters during a batch; BeginUpdate clears it on the
    /// outermost entry and EndUpdate clears it after raising the events.
    /// </summary>
    private uint _dirtyFlags;
    private double _faceValue;
    private double _gamma;
    private double _high, _low, _last;
    private double _initialBuyMargin;
    private double _initialMargin;
    private double _initialSellMargin;
    private double _lastHigh, _lastLow;
    private double _lowerLimit;
    private double _maintenanceMargin;
    private double _omega;
    private double _openInterest;
    private double _openPrice;
    private double _rho;
    private long _sellOrders;
    private double _sellVolume;
    private double _sensitivity;
    private double _settlementPrice;
    private double _theoreticalPrice;
    private double _theta;
    private double _tickSize;
    private double _tickValue;
    private double _turnover;
    /// <summary>
    /// Counts BeginUpdate calls not yet matched by EndUpdate; only the EndUpdate that brings it
    /// back to zero raises notifications.
    /// </summary>
    private int _updateDepth;
    private double _upperLimit;
    private double _vega;
    private double _volatility;
    private double _volume, _volumeHigh, _volumeLow;
    /// <summary>
    /// UpdateDefaultColors treats this literal, and one other, as "still the default" and replaces
    /// it with the theme color, so a real price color that happens to equal it will be replaced
    /// too.
    /// </summary>
    private string _askColor = "#000000";
    private string _bidColor = "#000000";
    private string _highColor = "#000000";
    private string _lowColor = "#000000";
    private string _highlightColor;
    private string _source = "";
    private string _symbol = string.Empty;
    private string _symbolIconBackground = "#909090";
    private string _symbolNameFlashBackground = "Transparent"; // v6.1
    private string _timeColor = "#000000";
    private string _timeText = "";
    private double _dailyChange;
    private System.DateTime _lastTickReceivedUtc;
    private int _priceDirection; // -1 하락, 0 보합, +1 상승
    private bool _showPriceIndicator; // v6.2: 자산 아이콘 화살표
    private SymbolId _symbolID;

    /// <summary>
    /// The theme is read only here at construction, so instances created before SetThemeService
    /// keep the literal defaults until UpdateDefaultColors runs on them.
    /// </summary>
    public MarketSymbol()
    {
        if (_themeService != null)
        {
            _askColor = _themeService.GetDefaultTextColor();
            _bidColor = _themeService.GetDefaultTextColor();
            _highColor = _themeService.GetDefaultTextColor();
            _lowColor = _themeService.GetDefaultTextColor();
        }
    }

    /// <summary>v2.9.3: 가격 표시 및 SpreadText 계산용 소수 자릿수</summary>
    public int Digits { get; set; } = 2;

    /// <summary>v2.9.3: 계약 크기</summary>
    public double ContractSize { get; set; } = 100000.0;

    // ===== v2.9.6: Last 속성 (레벨 II 단일가 미수신 시 폴백용) =====
    /// <summary>
    /// v2.9.6: Last 속성 (Level II 단일가 미수신 시 폴백용).
    /// </summary>
    public double Last
    {
        get { return _last; }
        set { _last = value; OnPropertyChanged("Last"); }
    }

    // ===== 바인딩형 편의 속성 =====
    /// <summary>Spread (Ask - Bid)</summary>
    public double Spread
    {
        // Computed on every read, so it has no field of its own; its change events come from the
        // Bid and Ask setters and from the DirtySpread bit set by SetBidFast and SetAskFast.
        get { return Ask - Bid; }
    }

    /// <summary>XAML에서 Double→String StringFormat 변환 이슈 우회용 문자열 속성</summary>
    public string SpreadText
    {
        // The spread is expressed in units of the last shown digit and rounded to absorb
        // floating-point error. With ask 1.10012, bid 1.10000 and Digits 5, the difference times
        // 100000 is about 11.9999, which rounds to 12 and shows as "12". Unlike FormatPrice,
        // Digits is not clamped here.
        get { return Math.Round((Ask - Bid) * Math.Pow(10, Digits)).ToString("F0", CultureInfo.InvariantCulture); }
    }
    public string BidText
    {
        // The invariant culture keeps '.' as the decimal separator whatever the machine's locale
        // is, so the text does not change with regional settings.
        get { return FormatPrice(_bid, Digits); }
    }
    public string AskText
    {
        get { return FormatPrice(_ask, Digits); }
    }
    public string HighText
    {
        get { return FormatPrice(_high, Digits); }
    }
    public string LowText
    {
        get { return FormatPrice(_low, Digits); }
    }
    public string LastText
    {
        get { return FormatPrice(_last, Digits); }
    }

    // ===== v2.0 추가 속성 =====
    public double BidHigh
    {
        get { return _bidHigh; }
        set
        {
            _bidHigh = value;
            OnPropertyChanged("BidHigh");
        }
    }

    public double BidLow
    {
        get { return _bidLow; }
        set
        {
            _bidLow = value;
            OnPropertyChanged("BidLow");
        }
    }

    public double AskHigh
    {
        get { return _askHigh; }
        set
        {
            _askHigh = value;
            OnPropertyChanged("AskHigh");
        }
    }

    public double AskLow
    {
        get { return _askLow; }
        set
        {
            _askLow = value;
            OnPropertyChanged("AskLow");
        }
    }

    public double Volume
    {
        get { return _volume; }
        set
        {
            _volume = value;
            OnPropertyChanged("Volume");
        }
    }

    public double DailyChange
    {
        get { return _dailyChange; }
        // DailyChangeText and DailyChangeColor are derived from this value, so all three names are
        // raised together.
        set { _dailyChange = value; OnPropertyChanged("DailyChange"); OnPropertyChanged("DailyChangeText"); OnPropertyChanged("DailyChangeColor"); }
    }
    /// <summary>
    /// Two decimals plus an explicit sign: 1.234 shows as "+1.23%" and -0.5 as "-0.50%". Zero takes
    /// the plus branch and shows as "+0.00%".
    /// </summary>
    public string DailyChangeText => DailyChange >= 0 ? $"+{DailyChange:F2}%" : $"{DailyChange:F2}%";
    /// <summary>
    /// Uses the same sign test as DailyChangeText, so a zero change gets the positive color.
    /// </summary>
    public string DailyChangeColor => DailyChange >= 0 ? "#00AA00" : "#DD0000";

    /// <summary>
    /// Daily change is the bid against the open, in percent. Example: open 1.1000 and bid 1.1110
    /// give +1.0%. There is none when open or bid is zero or less.
    /// </summary>
    public static double? DailyChangeOf(double bid, double open) =>
        open > 0 && bid > 0 ? (bid - open) / open * 100.0 : null;

    public string Source
    {
        get { return _source; }
        set
        {
            _source = value;
            OnPropertyChanged("Source");
        }
    }

    public double TickSize
    {
        get { return _tickSize; }
        set
        {
            _tickSize = value;
            OnPropertyChanged("TickSize");
        }
    }

    public double TickValue
    {
        get { return _tickValue; }
        set
        {
            _tickValue = value;
            OnPropertyChanged("TickValue");
        }
    }

    public double FaceValue
    {
        get { return _faceValue; }
        set
        {
            _faceValue = value;
            OnPropertyChanged("FaceValue");
        }
    }

    public double AccruedInterest
    {
        get { return _accruedInterest; }
        set
        {
            _accruedInterest = value;
            OnPropertyChanged("AccruedInterest");
        }
    }

    public double InitialMargin
    {
        get { return _initialMargin; }
        set
        {
            _initialMargin = value;
            OnPropertyChanged("InitialMargin");
        }
    }

    public double MaintenanceMargin
    {
        get { return _maintenanceMargin; }
        set
        {
            _maintenanceMargin = value;
            OnPropertyChanged("MaintenanceMargin");
        }
    }

    public double InitialBuyMargin
    {
        get { return _initialBuyMargin; }
        set
        {
            _initialBuyMargin = value;
            OnPropertyChanged("InitialBuyMargin");
        }
    }

    public double InitialSellMargin
    {
        get { return _initialSellMargin; }
        set
        {
            _initialSellMargin = value;
            OnPropertyChanged("InitialSellMargin");
        }
    }

    public double LowerLimit
    {
        get { return _lowerLimit; }
        set
        {
            _lowerLimit = value;
            OnPropertyChanged("LowerLimit");
        }
    }

    public double UpperLimit
    {
        get { return _upperLimit; }
        set
        {
            _upperLimit = value;
            OnPropertyChanged("UpperLimit");
        }
    }

    public double SettlementPrice
    {
        get { return _settlementPrice; }
        set
        {
            _settlementPrice = value;
            OnPropertyChanged("SettlementPrice");
        }
    }

    public double LastHigh
    {
        get { return _lastHigh; }
        set
        {
            _lastHigh = value;
            OnPropertyChanged("LastHigh");
        }
    }

    public double LastLow
    {
        get { return _lastLow; }
        set
        {
            _lastLow = value;
            OnPropertyChanged("LastLow");
        }
    }

    public double VolumeHigh
    {
        get { return _volumeHigh; }
        set
        {
            _volumeHigh = value;
            OnPropertyChanged("VolumeHigh");
        }
    }

    public double VolumeLow
    {
        get { return _volumeLow; }
        set
        {
            _volumeLow = value;
            OnPropertyChanged("VolumeLow");
        }
    }

    public long Deals
    {
        get { return _deals; }
        set
        {
            _deals = value;
            OnPropertyChanged("Deals");
        }
    }

    public double DealsVolume
    {
        get { return _dealsVolume; }
        set
        {
            _dealsVolume = value;
            OnPropertyChanged("DealsVolume");
        }
    }

    public double Turnover
    {
        get { return _turnover; }
        set
        {
            _turnover = value;
            OnPropertyChanged("Turnover");
        }
    }

    public double OpenInterest
    {
        get { return _openInterest; }
        set
        {
            _openInterest = value;
            OnPropertyChanged("OpenInterest");
        }
    }

    public long BuyOrders
    {
        get { return _buyOrders; }
        set
        {
            _buyOrders = value;
            OnPropertyChanged("BuyOrders");
        }
    }

    public double BuyVolume
    {
        get { return _buyVolume; }
        set
        {
            _buyVolume = value;
            OnPropertyChanged("BuyVolume");
        }
    }

    public long SellOrders
    {
        get { return _sellOrders; }
        set
        {
            _sellOrders = value;
            OnPropertyChanged("SellOrders");
        }
    }

    public double SellVolume
    {
        get { return _sellVolume; }
        set
        {
            _sellVolume = value;
            OnPropertyChanged("SellVolume");
        }
    }

    public double OpenPrice
    {
        get { return _openPrice; }
        set
        {
            _openPrice = value;
            OnPropertyChanged("OpenPrice");
        }
    }

    public double ClosePrice
    {
        get { return _closePrice; }
        set
        {
            _closePrice = value;
            OnPropertyChanged("ClosePrice");
        }
    }

    public double AverageWeightedPrice
    {
        get { return _averageWeightedPrice; }
        set
        {
            _averageWeightedPrice = value;
            OnPropertyChanged("AverageWeightedPrice");
        }
    }

    public double Volatility
    {
        get { return _volatility; }
        set
        {
            _volatility = value;
            OnPropertyChanged("Volatility");
        }
    }

    public double TheoreticalPrice
    {
        get { return _theoreticalPrice; }
        set
        {
            _theoreticalPrice = value;
            OnPropertyChanged("TheoreticalPrice");
        }
    }

    public double Delta
    {
        get { return _delta; }
        set
        {
            _delta = value;
            OnPropertyChanged("Delta");
        }
    }

    public double Theta
    {
        get { return _theta; }
        set
        {
            _theta = value;
            OnPropertyChanged("Theta");
        }
    }

    public double Gamma
    {
        get { return _gamma; }
        set
        {
            _gamma = value;
            OnPropertyChanged("Gamma");
        }
    }

    public double Vega
    {
        get { return _vega; }
        set
        {
            _vega = value;
            OnPropertyChanged("Vega");
        }
    }

    public double Rho
    {
        get { return _rho; }
        set
        {
            _rho = value;
            OnPropertyChanged("Rho");
        }
    }

    public double Omega
    {
        get { return _omega; }
        set
        {
            _omega = value;
            OnPropertyChanged("Omega");
        }
    }

    public double Sensitivity
    {
        get { return _sensitivity; }
        set
        {
            _sensitivity = value;
            OnPropertyChanged("Sensitivity");
        }
    }

    public string TimeText
    {
        get { return _timeText; }
        set
        {
            _timeText = value;
            OnPropertyChanged("TimeText");
        }
    }
    public string TimeColor
    {
        get { return _timeColor; }
        set
        {
            _timeColor = value;
            OnPropertyChanged("TimeColor");
        }
    }

    /// <summary>마지막 틱 수신 UTC (7초 경과 판정용)</summary>
    public System.DateTime LastTickReceivedUtc
    {
        get { return _lastTickReceivedUtc; }
        set
        {
            _lastTickReceivedUtc = value;
            OnPropertyChanged("LastTickReceivedUtc");
        }
    }

    /// <summary>v6.2: 가격 방향 (-1 하락, 0 보합, +1 상승). TrendGreenPath/TrendRedPath 바인딩용</summary>
    public int PriceDirection
    {
        // Changing the direction also changes the two derived icon properties, so their names are
        // raised in the same call.
        get { return _priceDirection; }
        set
        {
            _priceDirection = value;
            OnPropertyChanged("PriceDirection");
            OnPropertyChanged("PriceDirectionPathData");
            OnPropertyChanged("PriceDirectionStrokeColor");
        }
    }
    /// <summary>v6.8.1: HoverPopup 시세 표시용 TrendUp/TrendDown Lucide 아이콘 path 데이터</summary>
    public string PriceDirectionPathData => _priceDirection >= 0 ? UpTrendPathData : DownTrendPathData;

    /// <summary>v6.8.1: HoverPopup 시세 표시용 TrendUp/TrendDown Lucide 아이콘 stroke 색상</summary>
    public string PriceDirectionStrokeColor => _priceDirection switch
    {
        > 0 => "#14C1AF",
        < 0 => "#EC243F",
        _ => "#909090"
    };

    /// <summary>v6.2: NC100Window 자산 아이콘에 방향 화살표 표시 여부</summary>
    public bool ShowPriceIndicator
    {
        get { return _showPriceIndicator; }
        set
        {
            _showPriceIndicator = value;
            OnPropertyChanged("ShowPriceIndicator");
        }
    }

    // ===== v2.2.9: 배경색 바인딩 =====
    public string HighlightColor
    {
        get { return _highlightColor; }
        set
        {
            _highlightColor = value;
            OnPropertyChanged("HighlightColor");
        }
    }

    /// <summary>v2.7.9: 심볼명박스 배경색 (틱 수신 시 녹색 반짝임)</summary>
    public string SymbolIconBackground
    {
        get { return _symbolIconBackground; }
        set
        {
            _symbolIconBackground = value;
            OnPropertyChanged("SymbolIconBackground");
        }
    }

    /// <summary>v6.1: 심볼명박스 high/low 변경 플래시 배경색 (NC 창)</summary>
    public string SymbolNameFlashBackground
    {
        get { return _symbolNameFlashBackground; }
        set
        {
            _symbolNameFlashBackground = value;
            OnPropertyChanged("SymbolNameFlashBackground");
        }
    }

    /// <summary>v2.3.43: MarketPanel HighLow 바인딩용 — "high  /  low" 포맷으로 병합</summary>
    public string HighLowText
    {
        get
        {
            // This shows Digits decimals, like the other Text properties. A high of 1.10254 and a
            // low of 1.09871 with Digits 5 show as "1.10254  /  1.09871".
            return FormatPrice(_high, Digits) + "  /  " + FormatPrice(_low, Digits);
        }
    }

    // ===== v2.3.52: AskColor/BidColor 바인딩 속성 (Converter 없이 바인딩) =====
    public string AskColor
    {
        get { return _askColor; }
        set { _askColor = value; OnPropertyChanged("AskColor"); }
    }

    public string BidColor
    {
        get { return _bidColor; }
        set { _bidColor = value; OnPropertyChanged("BidColor"); }
    }

    public string HighColor
    {
        get { return _highColor; }
        set { _highColor = value; OnPropertyChanged("HighColor"); }
    }

    public string LowColor
    {
        get { return _lowColor; }
        set { _lowColor = value; OnPropertyChanged("LowColor"); }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Digits is clamped to 0..10 before it builds the "F" format. Digits 12 becomes "F10" and -1
    /// becomes "F0". A price of 1.10254 with 3 digits gives "1.103".
    /// </summary>
    private static string FormatPrice(double v, int digits)
    {
        // 자릿수는 0..10 범위로 제한
        if (digits < 0) digits = 0;
        if (digits > 10) digits = 10;
        return v.ToString("F" + digits.ToString(), CultureInfo.InvariantCulture);
    }

    // ★ v2.9.9: 디스패치 배치 제어

    /// <summary>
    /// v2.9.9: 디스패치 배치 시작. 이후 Set*Fast() 호출로 갱신된 속성의 PropertyChanged는
    /// EndUpdate() 시점까지 대기한다. Enter는 디스패처가 심볼별로 카운터를 늘려 관리하며,
    /// 외부 consumer(TickPanel 등)는 사용하지 않는다(내부 전용).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void BeginUpdate()
    {
        // The bits are cleared only when the outermost batch opens, so a nested BeginUpdate keeps
        // the bits already set by the enclosing batch.
        _updateDepth++;
        if (_updateDepth == 1)
        {
            _dirtyFlags = 0;
        }
    }

    /// <summary>
    /// v2.9.9: 디스패치 배치 종료. Depth가 0으로 돌아오면 누적된 Dirty 비트에 따라
    /// PropertyChanged를 일괄 발화한다. 같은 속성이 여러 번 Set되어도 최종 값에 대해
    /// 딱 한 번만 발화된다.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void EndUpdate()
    {
        // An EndUpdate without a matching BeginUpdate returns here, so the depth cannot drop below
        // zero and nothing is raised.
        if (_updateDepth <= 0)
        {
            return;
        }

        _updateDepth--;
        // An inner EndUpdate only lowers the depth; its bits stay pending until the outermost one
        // finishes.
        if (_updateDepth > 0)
        {
            return;
        }

        uint flags = _dirtyFlags;
        // If no Fast setter changed anything during the batch, no event is raised.
        if (flags == 0)
        {
            return;
        }

        // 발화 순서는 기존 개별 Set 로직과 동일하게 유지하여
        // XAML 바인딩 갱신 순서가 기존과 일치하도록 한다.
        if ((flags & DirtyBid) != 0)
        {
            // BidText is computed from the bid, so both names are raised for one bit.
            FirePropertyChanged("Bid");
            FirePropertyChanged("BidText");
        }
        if ((flags & DirtyAsk) != 0)
        {
            FirePropertyChanged("Ask");
            FirePropertyChanged("AskText");
        }
        if ((flags & DirtySpread) != 0)
        {
            FirePropertyChanged("Spread");
            FirePropertyChanged("SpreadText");
        }
        // HighLowText depends on both the high and the low, so it is raised under each of the two
        // bits, once for each bit that is set.
        if ((flags & DirtyHigh) != 0)
        {
            FirePropertyChanged("High");
            FirePropertyChanged("HighText");
            FirePropertyChanged("HighLowText");
        }
        if ((flags & DirtyLow) != 0)
        {
            FirePropertyChanged("Low");
            FirePropertyChanged("LowText");
            FirePropertyChanged("HighLowText");
        }
        if ((flags & DirtyBidColor) != 0)
        {
            FirePropertyChanged("BidColor");
        }
        if ((flags & DirtyAskColor) != 0)
        {
            FirePropertyChanged("AskColor");
        }
        if ((flags & DirtyHighColor) != 0)
        {
            FirePropertyChanged("HighColor");
        }
        if ((flags & DirtyLowColor) != 0)
        {
            FirePropertyChanged("LowColor");
        }
        if ((flags & DirtyTimeText) != 0)
        {
            FirePropertyChanged("TimeText");
        }
        if ((flags & DirtyTimeColor) != 0)
        {
            FirePropertyChanged("TimeColor");
        }
        if ((flags & DirtyLast) != 0)
        {
            FirePropertyChanged("Last");
            FirePropertyChanged("LastText");
        }
        if ((flags & DirtyBidHigh) != 0)
        {
            FirePropertyChanged("BidHigh");
        }
        if ((flags & DirtyBidLow) != 0)
        {
            FirePropertyChanged("BidLow");
        }
        if ((flags & DirtyAskHigh) != 0)
        {
            FirePropertyChanged("AskHigh");
        }
        if ((flags & DirtyAskLow) != 0)
        {
            FirePropertyChanged("AskLow");
        }
        if ((flags & DirtyLastTickReceived) != 0)
        {
            FirePropertyChanged("LastTickReceivedUtc");
        }
        if ((flags & DirtySymbolIconBg) != 0)
        {
            FirePropertyChanged("SymbolIconBackground");
        }
        if ((flags & DirtySymbolNameFlashBg) != 0)
        {
            FirePropertyChanged("SymbolNameFlashBackground");
        }
        // PriceDirectionPathData and PriceDirectionStrokeColor are derived from the direction, so
        // they are raised with it.
        if ((flags & DirtyPriceDirection) != 0)
        {
            FirePropertyChanged("PriceDirection");
            FirePropertyChanged("PriceDirectionPathData");
            FirePropertyChanged("PriceDirectionStrokeColor");
        }
        // Only SetBidFast sets this bit, after it has recomputed _dailyChange from the new bid.
        if ((flags & DirtyDailyChange) != 0)
        {
            FirePropertyChanged("DailyChange");
            FirePropertyChanged("DailyChangeText");
            FirePropertyChanged("DailyChangeColor");
        }

        // At this point the depth is zero, so clearing the flags leaves the next BeginUpdate
        // starting from an empty set.
        _dirtyFlags = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void FirePropertyChanged(string name)
    {
        // Does the same as OnPropertyChanged but always takes an explicit name, because EndUpdate
        // and ForceRefreshAllProperties raise names other than the caller's own.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // ===== v2.9.9: Set*Fast() 계열 (디스패치 전용) =====
    // Original Set*는 값 변경 + 즉시 OnPropertyChanged + 전체 Text/Color 재계산을 수행하지만,
    // Fast 버전은 값 변경과 Dirty 비트 세팅만 수행한다.
    // Text 재계산은 Text getter가 자동 수행되며(FormatPrice), Color 재계산은
    // 디스패처의 ApplyColorNoChange에서 비교 후 값이 다른 경우에만 Fast setter로 호출된다.

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetBidFast(double value)
    {
        // An unchanged bid returns before any bit is set, so repeating the same quote raises
        // nothing. The spread bit is set with the bid because Spread reads the bid.
        if (_bid == value) return;
        _bid = value;
        _dirtyFlags |= DirtyBid | DirtySpread;
        // The daily change follows the bid against the open.
        if (DailyChangeOf(value, _openPrice) is { } dailyChange)
        {
            // When the open or the bid is zero or less, DailyChangeOf gives null and the previous
            // daily change and its bit are left as they were.
            _dailyChange = dailyChange;
            _dirtyFlags |= DirtyDailyChange;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetAskFast(double value)
    {
        // Same pattern as SetBidFast: an equal value is skipped, and the spread bit is set because
        // Spread reads the ask. The ask does not affect the daily change.
        if (_ask == value) return;
        _ask = value;
        _dirtyFlags |= DirtyAsk | DirtySpread;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetHighFast(double value)
    {
        // Only a changed high sets DirtyHigh, which also causes HighLowText to be raised at
        // EndUpdate.
        if (_high == value) return;
        _high = value;
        _dirtyFlags |= DirtyHigh;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetLowFast(double value)
    {
        if (_low == value) return;
        _low = value;
        _dirtyFlags |= DirtyLow;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetBidColorFast(string value)
    {
        // 비교는 디스패처의 ApplyColorNoChange에서 처리함(값이 다른 경우에만 호출)
        _bidColor = value;
        _dirtyFlags |= DirtyBidColor;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetAskColorFast(string value)
    {
        // These color setters do not compare values, so assigning the current color still sets the
        // bit and raises one event at EndUpdate.
        _askColor = value;
        _dirtyFlags |= DirtyAskColor;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetHighColorFast(string value)
    {
        _highColor = value;
        _dirtyFlags |= DirtyHighColor;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetLowColorFast(string value)
    {
        _lowColor = value;
        _dirtyFlags |= DirtyLowColor;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetTimeTextFast(string value)
    {
        _timeText = value;
        _dirtyFlags |= DirtyTimeText;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetTimeColorFast(string value)
    {
        // Unlike SetTimeTextFast, this setter compares first, so an unchanged time color raises
        // nothing.
        if (_timeColor == value) return;
        _timeColor = value;
        _dirtyFlags |= DirtyTimeColor;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetLastFast(double value)
    {
        // There is no comparison, so every call marks Last and LastText to be raised.
        _last = value;
        _dirtyFlags |= DirtyLast;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetBidHighFast(double value)
    {
        // The value is stored as given. The rule that keeps a running maximum or minimum lives in
        // UpdatePriceSilent, not in these Fast setters.
        _bidHigh = value;
        _dirtyFlags |= DirtyBidHigh;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetBidLowFast(double value)
    {
        _bidLow = value;
        _dirtyFlags |= DirtyBidLow;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetAskHighFast(double value)
    {
        _askHigh = value;
        _dirtyFlags |= DirtyAskHigh;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetAskLowFast(double value)
    {
        _askLow = value;
        _dirtyFlags |= DirtyAskLow;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetLastTickReceivedUtcFast(System.DateTime value)
    {
        _lastTickReceivedUtc = value;
        _dirtyFlags |= DirtyLastTickReceived;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetSymbolIconBackgroundFast(string value)
    {
        _symbolIconBackground = value;
        _dirtyFlags |= DirtySymbolIconBg;
    }

    /// <summary>v6.1: 심볼명박스 high/low 변경 플래시 배경색 (디스패치 전용)</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetSymbolNameFlashBackgroundFast(string value)
    {
        // An equal background is skipped, so setting the same flash color again raises nothing.
        if (_symbolNameFlashBackground == value) return;
        _symbolNameFlashBackground = value;
        _dirtyFlags |= DirtySymbolNameFlashBg;
    }

    /// <summary>v6.2: 가격 방향 (디스패치 전용)</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetPriceDirectionFast(int value)
    {
        // Only a real change of direction sets the bit that raises the direction and its two icon
        // properties.
        if (_priceDirection == value) return;
        _priceDirection = value;
        _dirtyFlags |= DirtyPriceDirection;
    }

    /// <summary>
    /// v2.9.9: EndUpdate() 시점에 일괄 발화되는 PropertyChanged 속성(Bid/Ask/High/Low/...)을
    /// Go 틱 처리 등 비디스패처 경로에서 Silent하게 갱신할 때 쓰는 메서드.
    /// Bid/Ask/High/Low 및 BidHigh/BidLow/AskHigh/AskLow/Last/LastTickReceivedUtc를
    /// PropertyChanged 발화 없이 직접 할당한다(Text 속성은 getter에서 계산되므로 갱신 불필요).
    ///
    /// 목적: 서버에서 Bid/Ask/High/Low를 3회에 걸쳐 순차 전송할 때 첫 Bid 필드 발화로 인해
    /// UI가 중간 상태를 렌더링하는 문제(Breaking change 1)를 방지하기 위해
    /// Go 측 IOCP 핸들러 안에서 4개 필드를 한 번에 갱신한 뒤 마지막에 명시적으로 PropertyChanged를 발화한다.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void UpdatePriceSilent(double bid, double ask, double? high, double? low, System.DateTime lastTickUtc)
    {
        // No dirty bit is set and no event is raised, so the caller must announce the change
        // afterwards, for example with ForceRefreshAllProperties. Bid and ask are written without
        // any comparison.
        _bid = bid;
        _ask = ask;

        // A null or non-positive high or low keeps the stored value. A tick carrying high null and
        // low 1.0950 changes only the low.
        if (high.HasValue && high.Value > 0) _high = high.Value;
        if (low.HasValue && low.Value > 0) _low = low.Value;

        // Last는 Level2 단일틱에서 Bid로 대체(기존 Set* 경로와 동일 규칙 유지)
        _last = bid;

        _lastTickReceivedUtc = lastTickUtc;

        // Off-screen rows keep their daily change current too, for Export and the report.
        if (DailyChangeOf(bid, _openPrice) is { } dailyChange) _dailyChange = dailyChange;

        // BidHigh/BidLow/AskHigh/AskLow 갱신(기존 Set* 경로와 동일 규칙 유지)
        if (_bidHigh == 0 || bid > _bidHigh) _bidHigh = bid;
        // Zero counts as "not yet set" for the extremes. A first bid of 1.1000 sets BidLow, a
        // later 1.0990 lowers it, and 1.1010 leaves it as it is.
        if (_bidLow == 0 || bid < _bidLow) _bidLow = bid;
        if (_askHigh == 0 || ask > _askHigh) _askHigh = ask;
        if (_askLow == 0 || ask < _askLow) _askLow = ask;
    }

    /// <summary>
    /// v2.9.9: TimeText를 PropertyChanged 없이 갱신한다.
    /// Go IOCP 핸들러(서버 시간 갱신)가 사용한다.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetTimeTextSilent(string value)
    {
        // No dirty bit is set here, so a later EndUpdate does not raise TimeText unless
        // SetTimeTextFast also ran in that batch.
        _timeText = value;
    }

    /// <summary>
    /// v2.9.9: TimeColor를 PropertyChanged 없이 갱신한다.
    /// Go IOCP 핸들러(서버 시간 갱신)가 사용한다.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetTimeColorSilent(string value)
    {
        // Like SetTimeTextSilent, this needs an explicit notification, such as
        // ForceRefreshAllProperties, before bound views show the new color.
        _timeColor = value;
    }

    /// <summary>
    /// v2.9.9: 단일틱 경로에서 묶음이 깨진 경우(BeginUpdate~EndUpdate를 거치지 않는 경우) 모든 PropertyChanged를 강제 발화하여
    /// 구독 중인 ScottPlot 라인 등 모든 UI를 갱신 상태에 맞춰 재그리기한다.
    /// </summary>
    public void ForceRefreshAllProperties()
    {
        // Raises the same 32 names that EndUpdate can raise, whether or not they changed, and
        // touches neither _dirtyFlags nor _updateDepth. Properties outside that set, such as
        // Volume or Symbol, are not raised.
        FirePropertyChanged("Bid");
        FirePropertyChanged("BidText");
        FirePropertyChanged("Ask");
        FirePropertyChanged("AskText");
        FirePropertyChanged("Spread");
        FirePropertyChanged("SpreadText");
        FirePropertyChanged("High");
        FirePropertyChanged("HighText");
        FirePropertyChanged("Low");
        FirePropertyChanged("LowText");
        FirePropertyChanged("HighLowText");
        FirePropertyChanged("Last");
        FirePropertyChanged("LastText");
        FirePropertyChanged("BidColor");
        FirePropertyChanged("AskColor");
        FirePropertyChanged("HighColor");
        FirePropertyChanged("LowColor");
        FirePropertyChanged("TimeText");
        FirePropertyChanged("TimeColor");
        FirePropertyChanged("BidHigh");
        FirePropertyChanged("BidLow");
        FirePropertyChanged("AskHigh");
        FirePropertyChanged("AskLow");
        FirePropertyChanged("DailyChange");
        FirePropertyChanged("DailyChangeText");
        FirePropertyChanged("DailyChangeColor");
        FirePropertyChanged("SymbolIconBackground");
        FirePropertyChanged("SymbolNameFlashBackground");
        FirePropertyChanged("PriceDirection");
        FirePropertyChanged("PriceDirectionPathData");
        FirePropertyChanged("PriceDirectionStrokeColor");
        FirePropertyChanged("LastTickReceivedUtc");
    }

    /// <summary>
    /// Being static, the service applies to instances built afterwards and to later
    /// UpdateDefaultColors calls. Instances that already exist keep their colors until that method
    /// runs on them.
    /// </summary>
    public static void SetThemeService(IThemeService themeService)
    {
        _themeService = themeService;
    }

    // ★v2.3.43: Binary Migration 전용 — PropertyChanged 없이 백킹 필드 직접 set
    public void SetValuesWithoutNotification(string symbol, SymbolId symbolId,
        double bid, double ask, double high, double low, int digits, double contractSize)
    {
        // The extremes are seeded from the initial bid and ask, so the later UpdatePriceSilent
        // comparisons start from these prices instead of the zero "unset" state. No event is
        // raised, including for Digits and ContractSize, whose auto-properties never notify.
        _symbol = symbol;
        _symbolID = symbolId;
        _bid = bid;
        _ask = ask;
        _high = high;
        _low = low;
        Digits = digits;
        ContractSize = contractSize;
        _bidHigh = bid;
        _bidLow = bid;
        _askHigh = ask;
        _askLow = ask;
        _last = bid; // ★v2.9.6: 레벨 II 단일가 미수신 시 폴백 — CSV 초기값도 Bid 기준
    }

    // ★v2.3.52: 테마 전환 시 기본색으로 남아 있는 AskColor/BidColor 등을 강제 갱신
    /// <summary>
    /// 기본색(#000000, #E6EDF3)으로 남아 있는 색상 속성을 현재 테마 기본색으로 갱신한다
    /// </summary>
    public void UpdateDefaultColors()
    {
        // The colors are replaced through the public setters, so each one that changes raises its
        // event. If the ask color is the second default literal and the theme returns another
        // color, AskColor takes the theme color. Colors set to anything else are kept.
        if (_themeService == null) return;
        var defaultColor = _themeService.GetDefaultTextColor();
        if (_askColor == "#000000" || _askColor == "#E6EDF3") { AskColor = defaultColor; }
        if (_bidColor == "#000000" || _bidColor == "#E6EDF3") { BidColor = defaultColor; }
        if (_highColor == "#000000" || _highColor == "#E6EDF3") { HighColor = defaultColor; }
        if (_lowColor == "#000000" || _lowColor == "#E6EDF3") { LowColor = defaultColor; }
    }

    /// <summary>
    /// A call with no argument from inside a setter passes that property's name. A call with an
    /// explicit string names a derived property instead.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // ===== JSON 직렬화용 별칭 속성 =====
    [JsonPropertyName("symbolID")]
    public SymbolId SymbolId
    {
        get => _symbolID;
        // The JSON alias carries the symbol ID under "symbolID". Assigning it raises SymbolId,
        // even when the value is the same.
        set { _symbolID = value; OnPropertyChanged(); }
    }

    [JsonPropertyName("symbolName")]
    public string Symbol
    {
        get => _symbol;
        set { _symbol = value; OnPropertyChanged(); }
    }

    [JsonPropertyName("bid")]
    public double Bid
    {
        get => _bid;
        // Unlike SetBidFast, this setter does not compare values, sets no dirty bit and leaves
        // DailyChange and the Bid/Ask extremes untouched. It raises five names right away.
        set
        {
            _bid = value;
            OnPropertyChanged();
            OnPropertyChanged("BidText");
            OnPropertyChanged("LastText");
            OnPropertyChanged("Spread");
            OnPropertyChanged("SpreadText");
        }
    }

    [JsonPropertyName("ask")]
    public double Ask
    {
        get => _ask;
        set
        {
            _ask = value;
            OnPropertyChanged();
            OnPropertyChanged("AskText");
            OnPropertyChanged("Spread");
            OnPropertyChanged("SpreadText");
        }
    }

    /// <summary>
    /// A null assignment stores 0, so the getter then returns 0, not null. Through the JSON name
    /// "high" this reads back as 0.
    /// </summary>
    [JsonPropertyName("high")]
    public double? High
    {
        get => _high;
        set
        {
            _high = value.GetValueOrDefault();
            OnPropertyChanged();
            OnPropertyChanged("HighText");
            OnPropertyChanged("HighLowText");
        }
    }

    [JsonPropertyName("low")]
    public double? Low
    {
        // Behaves the same way as High: null is stored as 0, and both LowText and HighLowText are
        // raised.
        get => _low;
        set
        {
            _low = value.GetValueOrDefault();
            OnPropertyChanged();
            OnPropertyChanged("LowText");
            OnPropertyChanged("HighLowText");
        }
    }
}
