/*
 * Builds a custom trading symbol from form text and keeps every such symbol in one JSON file in
 * the user's application data folder. The form fields are plain strings. Create turns them into a
 * CustomSymbol through ToCustomSymbol, which parses the numeric fields. Create then reads the
 * stored list through LoadSaved, swaps out any entry with the same name, rewrites the whole file
 * and sends CustomSymbolCreatedMessage on the default WeakReferenceMessenger. Other code can call
 * LoadSaved on its own to read the stored symbols without a view model instance.
 */
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// Message indicating custom symbol was created/updated
/// </summary>
public class CustomSymbolCreatedMessage
{
    /// <summary>
    /// The same CustomSymbol instance that Create saved and returns, so receivers see the stored
    /// values.
    /// </summary>
    public CustomSymbol Symbol { get; }
    
    public CustomSymbolCreatedMessage(CustomSymbol symbol)
    {
        Symbol = symbol;
    }
}

/// <summary>
/// View model for custom symbol creation window
/// </summary>
public class CustomSymbolWindowViewModel : ObservableObject
{
    // Header
    public string FullName { get; set; } = "";
    /// <summary>
    /// After trimming, this becomes CustomSymbol.Symbol, the key for replacing stored entries;
    /// Create refuses a value that is empty or only whitespace.
    /// </summary>
    public string ShortName { get; set; } = "";
    /// <summary>
    /// Inside this class the name Path means this property, so file-path calls here are written as
    /// System.IO.Path.
    /// </summary>
    public string Path { get; set; } = "";

    // Contract Specification
    public string CalcMode { get; set; } = "";
    public string TradeMode { get; set; } = "";
    public string ChartMode { get; set; } = "";
    /// <summary>
    /// Copied as text into CustomSymbol.Color, not into CustomSymbol's bool Background or
    /// BackgroundColor.
    /// </summary>
    public string BackgroundColor { get; set; } = "";
    /// <summary>
    /// Used as both CurrencyBase and CurrencyMargin of the built symbol.
    /// </summary>
    public string Currency { get; set; } = "";
    /// <summary>
    /// Becomes CurrencyProfit.
    /// </summary>
    public string Profit { get; set; } = "";
    /// <summary>
    /// Parsed as a decimal and then cast to int, which truncates: "5.9" gives 5 and "-2.7" gives
    /// -2; text that does not parse gives 0.
    /// </summary>
    public string Digits { get; set; } = "";
    /// <summary>
    /// Parsed once per use and stored as both Point and TickSize, so the two always match in a
    /// symbol made here.
    /// </summary>
    public string TickSize { get; set; } = "";
    public string TickValue { get; set; } = "";

    // Trade Execution
    public string Trade { get; set; } = "";
    public string Execution { get; set; } = "";
    public string GTCMode { get; set; } = "";
    public string Filling { get; set; } = "";
    public string Expiration { get; set; } = "";
    public string Orders { get; set; } = "";

    // Volume / Margin
    public string MinVolume { get; set; } = "";
    public string MaxVolume { get; set; } = "";
    public string VolumeStep { get; set; } = "";
    public string VolumeLimit { get; set; } = "";
    public string InitialMargin { get; set; } = "";
    public string MaintenanceMargin { get; set; } = "";
    public string CalcHedgedMargin { get; set; } = "";
    public string HedgedMargin { get; set; } = "";
    /// <summary>
    /// Its parsed value becomes MarginLong; MarketSellInitial, BuyLimitInitial, BuyStopInitial and
    /// BuyStopLimitInitial likewise become MarginShort, MarginLimit, MarginStop and
    /// MarginStopLimit.
    /// </summary>
    public string MarketBuyInitial { get; set; } = "";
    public string MarketBuyMaintenance { get; set; } = "";
    public string MarketSellInitial { get; set; } = "";
    public string MarketSellMaintenance { get; set; } = "";
    public string BuyLimitInitial { get; set; } = "";
    public string BuyLimitMaintenance { get; set; } = "";
    public string SellLimitInitial { get; set; } = "";
    public string SellLimitMaintenance { get; set; } = "";
    public string BuyStopInitial { get; set; } = "";
    public string BuyStopMaintenance { get; set; } = "";
    public string SellStopInitial { get; set; } = "";
    public string SellStopMaintenance { get; set; } = "";
    public string BuyStopLimitInitial { get; set; } = "";
    public string BuyStopLimitMaintenance { get; set; } = "";
    public string SellStopLimitInitial { get; set; } = "";
    public string SellStopLimitMaintenance { get; set; } = "";

    // Swaps
    public string SwapType { get; set; } = "";
    public string SwapLong { get; set; } = "";
    public string SwapShort { get; set; } = "";
    public string SwapSunday { get; set; } = "";
    public string SwapMonday { get; set; } = "";
    public string SwapTuesday { get; set; } = "";
    public string SwapWednesday { get; set; } = "";
    public string SwapThursday { get; set; } = "";
    public string SwapFriday { get; set; } = "";
    public string SwapSaturday { get; set; } = "";

    // Trade & Quotes Time
    public string SundayQuotes { get; set; } = "";
    public string SundayTrade { get; set; } = "";
    public string MondayQuotes { get; set; } = "";
    public string MondayTrade { get; set; } = "";
    public string TuesdayQuotes { get; set; } = "";
    public string TuesdayTrade { get; set; } = "";
    public string WednesdayQuotes { get; set; } = "";
    public string WednesdayTrade { get; set; } = "";
    public string ThursdayQuotes { get; set; } = "";
    public string ThursdayTrade { get; set; } = "";
    public string FridayQuotes { get; set; } = "";
    public string FridayTrade { get; set; } = "";
    public string SaturdayQuotes { get; set; } = "";
    public string SaturdayTrade { get; set; } = "";

    public string ModifiedSymbol { get; set; } = "";

    /// <summary>The custom symbols made so far, kept under the program's Config folder.</summary>
    private static string StorePath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        GARVARIA.Domain.Branding.Brand.AppDataFolder, "Config", "custom-symbols.json");

    /// <summary>
    /// Returns a fresh list on every call. A missing file, a file holding JSON null, or any
    /// exception while reading or parsing all give an empty list, so callers never receive null.
    /// </summary>
    public static List<CustomSymbol> LoadSaved()
    {
        try
        {
            // If the file holds content that cannot be parsed, the result is an empty list; Create
            // then writes a file containing only the new symbol.
            return File.Exists(StorePath) ? JsonSerializer.Deserialize<List<CustomSymbol>>(File.ReadAllText(StorePath)) ?? new() : new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    /// <summary>
    /// The symbol made from the form, saved (replacing one of the same name) and announced by
    /// CustomSymbolCreatedMessage; null when the form has no short name.
    /// </summary>
    public CustomSymbol? Create()
    {
        // Returns before any file access or message, so a blank short name leaves the store
        // untouched.
        if (string.IsNullOrWhiteSpace(ShortName))
            return null;

        var symbol = ToCustomSymbol();
        var saved = LoadSaved();
        // The match ignores case, so saving "eurx" replaces a stored "EURX". The new entry goes to
        // the end of the list rather than into the old position.
        saved.RemoveAll(s => string.Equals(s.Symbol, symbol.Symbol, StringComparison.OrdinalIgnoreCase));
        saved.Add(symbol);
        // The GetFolderPath option creates only the ApplicationData folder itself, so the app and
        // Config subfolders are created here; this does nothing if they already exist.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StorePath)!);
        // Rewrites the whole file with indented JSON. An IO exception here propagates out of
        // Create, and the message below is then not sent.
        File.WriteAllText(StorePath, JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
        // Sent only after the write succeeds, so receivers can read the stored list and find the
        // new symbol.
        WeakReferenceMessenger.Default.Send(new CustomSymbolCreatedMessage(symbol));
        return symbol;
    }

    /// <summary>
    /// Maps the form onto a new CustomSymbol. Fields with no form counterpart keep their defaults:
    /// empty strings, zeros and false.
    /// </summary>
    private CustomSymbol ToCustomSymbol()
    {
        // Uses invariant culture with NumberStyles.Float, so "1.5" and "1e-3" parse but "1,5" and
        // "" give 0. Surrounding whitespace and a leading sign are accepted.
        static decimal Number(string text) =>
            decimal.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

        // Enabled and Visible are always true for symbols made here.
        return new CustomSymbol
        {
            Symbol = ShortName.Trim(), Description = FullName, Path = Path,
            CalcMode = CalcMode, TradeMode = TradeMode, ChartMode = ChartMode, Color = BackgroundColor,
            CurrencyBase = Currency, CurrencyMargin = Currency, CurrencyProfit = Profit,
            Digits = (int)Number(Digits), Point = Number(TickSize), TickSize = Number(TickSize), TickValue = Number(TickValue),
            Execution = Execution, GtcMode = GTCMode, Filling = Filling, Expiration = Expiration,
            VolumeMin = Number(MinVolume), VolumeMax = Number(MaxVolume), VolumeStep = Number(VolumeStep), VolumeLimit = Number(VolumeLimit),
            MarginInitial = Number(InitialMargin), MarginMaintenance = Number(MaintenanceMargin),
            CalcHedgedMargin = Number(CalcHedgedMargin), MarginHedged = Number(HedgedMargin),
            MarginLong = Number(MarketBuyInitial), MarginShort = Number(MarketSellInitial), MarginLimit = Number(BuyLimitInitial),
            MarginStop = Number(BuyStopInitial), MarginStopLimit = Number(BuyStopLimitInitial),
            SwapType = SwapType, SwapLong = Number(SwapLong), SwapShort = Number(SwapShort),
            SwapSunday = SwapSunday, SwapMonday = SwapMonday, SwapTuesday = SwapTuesday, SwapWednesday = SwapWednesday,
            SwapThursday = SwapThursday, SwapFriday = SwapFriday, SwapSaturday = SwapSaturday,
            SundayQuotes = SundayQuotes, SundayTrade = SundayTrade, MondayQuotes = MondayQuotes, MondayTrade = MondayTrade,
            TuesdayQuotes = TuesdayQuotes, TuesdayTrade = TuesdayTrade, WednesdayQuotes = WednesdayQuotes, WednesdayTrade = WednesdayTrade,
            ThursdayQuotes = ThursdayQuotes, ThursdayTrade = ThursdayTrade, FridayQuotes = FridayQuotes, FridayTrade = FridayTrade,
            SaturdayQuotes = SaturdayQuotes, SaturdayTrade = SaturdayTrade,
            Enabled = true, Visible = true
        };
    }
}

/// <summary>
/// Represents a custom symbol definition
/// </summary>
public class CustomSymbol
{
    // Contract Specification
    public string Path { get; set; } = "";
    /// <summary>
    /// The identity of a stored symbol; Create compares it ignoring case to decide which entry to
    /// replace.
    /// </summary>
    public string Symbol { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Fields such as this one are serialized to the store even though the form never sets them, so
    /// they round-trip with their default values.
    /// </summary>
    public string ISIN { get; set; } = "";
    public string BaseCurrency { get; set; } = "";

    // Calculation Mode
    public string CalcMode { get; set; } = "";
    public string FutureCalcMode { get; set; } = "";
    public string OptionCalcMode { get; set; } = "";

    // Price & Quotes
    public string BaseSymbol { get; set; } = "";
    /// <summary>
    /// An int, unlike the text-valued mode fields above; the form never sets it, so it stays 0.
    /// </summary>
    public int BaseSymbolMode { get; set; }
    public string TradeMode { get; set; } = "";
    public string ChartMode { get; set; } = "";
    public bool Background { get; set; }
    public string Color { get; set; } = "";
    public bool BackgroundColor { get; set; }
    public string CurrencyBase { get; set; } = "";
    public string CurrencyProfit { get; set; } = "";
    public string CurrencyMargin { get; set; } = "";
    public int Digits { get; set; }
    public decimal Point { get; set; }
    public decimal TickSize { get; set; }
    public decimal TickValue { get; set; }

    // Ownership
    public int OwnerDepart { get; set; }
    public int OwnerGroup { get; set; }
    public int OwnerUser { get; set; }

    // Symbols & Spread
    public string Symbols { get; set; } = "";
    public int Spread { get; set; }
    public int SpreadBalance { get; set; }
    public bool SpreadDiff { get; set; }

    // Trade Execution
    public string Execution { get; set; } = "";
    public string GtcMode { get; set; } = "";
    public string Filling { get; set; } = "";
    public string Expiration { get; set; } = "";

    // Volume & Margin
    public decimal VolumeMin { get; set; }
    public decimal VolumeMax { get; set; }
    public decimal VolumeStep { get; set; }
    public decimal VolumeLimit { get; set; }
    public decimal MarginInitial { get; set; }
    public decimal MarginMaintenance { get; set; }
    public decimal CalcHedgedMargin { get; set; }
    public decimal MarginHedged { get; set; }
    public decimal MarginLong { get; set; }
    public decimal MarginShort { get; set; }
    public decimal MarginLimit { get; set; }
    public decimal MarginStop { get; set; }
    public decimal MarginStopLimit { get; set; }

    // Swaps
    public string SwapType { get; set; } = "";
    public decimal SwapLong { get; set; }
    public decimal SwapShort { get; set; }
    public string SwapSunday { get; set; } = "";
    public string SwapMonday { get; set; } = "";
    public string SwapTuesday { get; set; } = "";
    public string SwapWednesday { get; set; } = "";
    public string SwapThursday { get; set; } = "";
    public string SwapFriday { get; set; } = "";
    public string SwapSaturday { get; set; } = "";

    // Trade & Quotes Time
    public string SundayQuotes { get; set; } = "";
    public string SundayTrade { get; set; } = "";
    public string MondayQuotes { get; set; } = "";
    public string MondayTrade { get; set; } = "";
    public string TuesdayQuotes { get; set; } = "";
    public string TuesdayTrade { get; set; } = "";
    public string WednesdayQuotes { get; set; } = "";
    public string WednesdayTrade { get; set; } = "";
    public string ThursdayQuotes { get; set; } = "";
    public string ThursdayTrade { get; set; } = "";
    public string FridayQuotes { get; set; } = "";
    public string FridayTrade { get; set; } = "";
    public string SaturdayQuotes { get; set; } = "";
    public string SaturdayTrade { get; set; } = "";

    // Status
    public bool Enabled { get; set; }
    public bool Visible { get; set; }
    public bool Favorites { get; set; }
    public bool PreOrders { get; set; }
    public bool AutoCorrect { get; set; }

    // Rollover / Expiry
    public bool Rollover { get; set; }
    public string Expirationdate { get; set; } = "";
    public int Over { get; set; }
    public int Underlying { get; set; }
    public string ReduceMarginTime { get; set; } = "";

    // Option Specific
    public decimal Multiply { get; set; }
    public decimal PriceStrike { get; set; }
}
