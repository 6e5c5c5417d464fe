using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Common.Requests;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Candles;
using BriveTra.Core.Models.Market.MarketData;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.SignalR;
using BriveTra.MarketData.Candles;
using BriveTra.MarketData.Ticks;
using BriveTra.Trading.Calculations;
using BriveTra.Trading.Symbols;

namespace BriveTra.Client.Facades;

/// <summary>
/// Public facade for market data functionality.
/// Provides a unified interface for tick data, symbols, and candles.
/// </summary>
public class MarketDataFacade
{
    private readonly CandleService _candleService;
    private readonly MarketDataHubManager _hubManager;
    private readonly FileLogger _logger;
    private readonly ProfitCalculator _profitCalculator;
    private readonly SymbolParametersCache _symbolParametersCache;
    private readonly SymbolRepository _symbolRepository;
    private readonly SymbolService _symbolService;
    private readonly TickService _tickService;

    /// <summary>
    /// Initializes a new instance of the <see cref="MarketDataFacade"/> class.
    /// Subscribes to the hub manager TickReceived event to cache incoming ticks in the TickService.
    /// </summary>
    /// <param name="tickService">The tick service instance.</param>
    /// <param name="symbolService">The symbol service instance.</param>
    /// <param name="candleService">The candle service instance.</param>
    /// <exception cref="ArgumentNullException">Thrown if any parameter is null.</exception>
    public MarketDataFacade(
        TickService tickService,
        SymbolService symbolService,
        CandleService candleService)
    {
        // Only the three injected services are null-checked; the repository, hub manager,
        // parameter cache and logger come from process-wide singletons, so every facade instance
        // shares their state.
        _tickService = tickService
                       ?? throw new ArgumentNullException(nameof(tickService));
        _symbolService = symbolService
                         ?? throw new ArgumentNullException(nameof(symbolService));
        _symbolRepository = SymbolRepository.Instance;
        _candleService = candleService
                         ?? throw new ArgumentNullException(nameof(candleService));
        
        // The facade subscribes to the shared hub's TickReceived and never unsubscribes. Each
        // instance created stays reachable from the hub and runs its own spread pass and cache
        // update on every tick.
        _hubManager = MarketDataHubManager.Instance;
        _profitCalculator = new ProfitCalculator();
        _symbolParametersCache = SymbolParametersCache.Instance;
        _logger = LogManager.Instance.GetLogger(nameof(MarketDataFacade));
        
        // Subscribe to hub manager's TickReceived event
        _hubManager.TickReceived += OnSignalRTickReceived;
    }

    #region Properties

    /// <summary>
    /// Gets the current SignalR connection state.
    /// </summary>
    public EnConnectionState SignalRState => _hubManager.State;

    #endregion

    #region Events

    /// <summary>
    /// Occurs when a market tick is received for an subscribed symbol.
    /// </summary>
    public event EventHandler<MarketTickQuote>? TickReceived
    {
        // Subscribers attach directly to the TickService event, so they see ticks only after
        // ProcessIncomingTick(s) has run, which is after the spread has been applied.
        add => _tickService.TickReceived += value;
        remove => _tickService.TickReceived -= value;
    }

    /// <summary>
    /// Occurs when a tick is received from the SignalR server.
    /// </summary>
    public event EventHandler<object>? SignalRTickReceived;

    /// <summary>
    /// Occurs when the SignalR connection state changes.
    /// </summary>
    public event EventHandler<EnConnectionState>? SignalRStateChanged
    {
        add => _hubManager.StateChanged += value;
        remove => _hubManager.StateChanged -= value;
    }

    /// <summary>
    /// Occurs when an SignalR error occurs.
    /// </summary>
    public event EventHandler<Exception>? SignalRErrorOccurred
    {
        add => _hubManager.ErrorOccurred += value;
        remove => _hubManager.ErrorOccurred -= value;
    }

    #endregion

    #region Tick Data Methods

    /// <summary>
    /// Gets the latest tick for the specified symbol.
    /// </summary>
    public MarketTickQuote? GetLatestTick(SymbolId symbolId)
    {
        return _tickService.GetLatestTick(symbolId);
    }

    /// <summary>
    /// Gets all latest ticks for subscribed symbols.
    /// </summary>
    public IEnumerable<MarketTickQuote> GetAllLatestTicks()
    {
        return _tickService.GetAllLatestTicks();
    }

    /// <summary>
    /// Subscribes to tick updates for the specified symbol.
    /// </summary>
    public void SubscribeToSymbol(SymbolId symbolId)
    {
        // The local TickService subscription is made first and synchronously, so
        // IsSymbolSubscribed is true at once even if the hub call has not finished or later fails.
        _tickService.SubscribeToSymbol(symbolId);

        // Fire-and-forget: subscribe via SignalR on background thread
        SubscribeToSymbolViaSignalRAsync(symbolId);
    }

    /// <summary>
    /// Unsubscribes from tick updates for the specified symbol.
    /// </summary>
    public void UnsubscribeFromSymbol(SymbolId symbolId)
    {
        // The local unsubscribe always happens. The hub unsubscribe is skipped when the hub is not
        // Connected.
        _tickService.UnsubscribeFromSymbol(symbolId);

        // Fire-and-forget: unsubscribe via SignalR on background thread
        UnsubscribeFromSymbolViaSignalRAsync(symbolId);
    }

    /// <summary>
    /// Checks if the specified symbol is subscribed for tick updates.
    /// </summary>
    public bool IsSymbolSubscribed(SymbolId symbolId)
    {
        return _tickService.IsSubscribed(symbolId);
    }

    #endregion

    #region Symbol Methods

    /// <summary>
    /// Gets all available symbols.
    /// </summary>
    public Task<ApiResponse<IEnumerable<Symbol>>> GetAllSymbolsAsync(
        CancellationToken cancellationToken = default)
    {
        return _symbolService.GetAllSymbolsAsync(cancellationToken);
    }

    /// <summary>
    /// Gets all symbol groups as a tree structure.
    /// </summary>
    public Task<ApiResponse<IEnumerable<SymbolsGroup>>> GetTreeSymbolsAsync(
        CancellationToken cancellationToken = default)
    {
        return _symbolService.GetTreeSymbolsAsync(cancellationToken);
    }

    /// <summary>
    /// Gets a symbol by its ID.
    /// </summary>
    public Task<ApiResponse<Symbol?>> GetSymbolByIdAsync(
        SymbolId symbolId,
        CancellationToken cancellationToken = default)
    {
        return _symbolService.GetSymbolByIdAsync(symbolId, cancellationToken);
    }
    
    /// <summary>
    /// Gets a symbol by its name.
    /// </summary>
    public Task<ApiResponse<Symbol?>> GetSymbolByNameAsync(
        string symbolName,
        CancellationToken cancellationToken = default)
    {
        return _symbolService.GetSymbolByNameAsync(symbolName, cancellationToken);
    }

    /// <summary>
    /// Gets all cached symbols.
    /// </summary>
    public IEnumerable<Symbol> GetCachedSymbols()
    {
        return _symbolService.GetCachedSymbols();
    }

    /// <summary>
    /// Gets a cached symbol by its ID.
    /// </summary>
    public Symbol? GetCachedSymbol(SymbolId symbolId)
    {
        return _symbolService.GetCachedSymbol(symbolId);
    }
    
    /// <summary>
    /// Gets a cached symbol by its name.
    /// </summary>
    public Symbol? GetCachedSymbolByName(string symbolName)
    {
        return _symbolService.GetCachedSymbolByName(symbolName);
    }

    #endregion

    #region Candle Methods

    /// <summary>
    /// Gets chart history candles for a specific symbol, timeframe, and datetime range.
    /// </summary>
    public Task<ApiResponse<IEnumerable<Candle>?>> GetChartHistoryAsync(
        GetChartHistoryRequest request,
        CancellationToken cancellationToken = default)
    {
        return _candleService.GetChartHistoryAsync(request, cancellationToken);
    }

    /// <summary>
    /// Gets the last N candles for a specific symbol and timeframe.
    /// </summary>
    public Task<ApiResponse<IEnumerable<Candle>?>> GetLastCandlesAsync(
        GetLastCandlesRequest request,
        CancellationToken cancellationToken = default)
    {
        return _candleService.GetLastCandlesAsync(request, cancellationToken);
    }

    #endregion

    #region SignalR Real-Time Data Methods

    /// <summary>
    /// Starts the SignalR connection to receive real-time tick data.
    /// NOTE: Hub lifecycle is managed globally (startup/shutdown), not by UI.
    /// UI should listen to Connected/Disconnected events to show/hide components.
    /// </summary>
    public async Task<bool> StartSignalRConnectionAsync(
        CancellationToken cancellationToken = default)
    {
        return await _hubManager.StartAsync(cancellationToken);
    }

    /// <summary>
    /// Stops the SignalR connection.
    /// </summary>
    public Task StopSignalRConnectionAsync(
        CancellationToken cancellationToken = default)
    {
        return _hubManager.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Subscribes to market data for the specified symbols via SignalR.
    /// </summary>
    public Task SubscribeToSymbolsViaSignalRAsync(
        IEnumerable<SymbolId> symbolIds,
        CancellationToken cancellationToken = default)
    {
        return _hubManager.SubscribeToSymbolsAsync(symbolIds, cancellationToken);
    }

    /// <summary>
    /// Unsubscribes from market data for the specified symbols via SignalR.
    /// </summary>
    public Task UnsubscribeFromSymbolsViaSignalRAsync(
        IEnumerable<SymbolId> symbolIds,
        CancellationToken cancellationToken = default)
    {
        return _hubManager.UnsubscribeFromSymbolsAsync(symbolIds, cancellationToken);
    }

    /// <summary>
    /// Gets the current SignalR connection status and session information.
    /// </summary>
    public Task<MarketDataConnectionInfo?> GetSignalRConnectionInfoAsync(
        CancellationToken cancellationToken = default)
    {
        return _hubManager.GetConnectionInfoAsync(cancellationToken);
    }

    /// <summary>
    /// Marks symbols as having open positions to protect them from unsubscription.
    /// </summary>
    public void MarkSymbolsAsOpenPosition(IEnumerable<SymbolId> symbolIds)
    {
        _hubManager.MarkSymbolsAsOpenPosition(symbolIds);
    }

    /// <summary>
    /// Removes open position protection from symbols.
    /// </summary>
    public void UnmarkSymbolsAsOpenPosition(IEnumerable<SymbolId> symbolIds)
    {
        _hubManager.UnmarkSymbolsAsOpenPosition(symbolIds);
    }

    /// <summary>
    /// Gets the currently subscribed symbol IDs from SignalR.
    /// </summary>
    public IReadOnlyCollection<SymbolId> GetSignalRSubscribedSymbols()
    {
        return _hubManager.GetSubscribedSymbols();
    }

    /// <summary>
    /// Gets the symbols that have open positions.
    /// </summary>
    public IReadOnlyCollection<SymbolId> GetOpenPositionSymbols()
    {
        return _hubManager.GetOpenPositionSymbols();
    }

    /// <summary>
    /// Checks if a symbol is subscribed via SignalR.
    /// </summary>
    public bool IsSymbolSubscribedViaSignalR(SymbolId symbolId)
    {
        return _hubManager.IsSubscribed(symbolId);
    }

    // SignalR subscription helpers for TickService integration
    private async Task SubscribeToSymbolViaSignalRAsync(SymbolId symbolId)
    {
        try
        {
            // ConfigureAwait(false) prevents deadlocks from continuation on UI thread
            await _hubManager.SubscribeToSymbolsAsync(
                new[] { symbolId },
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Silent failure - symbol will be subscribed when connection establishes
            // or will be retried on reconnect
        }
    }

    /// <summary>
    /// The task is discarded by the caller, so every exception has to be caught here; nothing
    /// awaits it to observe a fault.
    /// </summary>
    private async Task UnsubscribeFromSymbolViaSignalRAsync(SymbolId symbolId)
    {
        // Checked before the call so that no unsubscribe is sent on a connection that is not up.
        // Unlike subscribe, a missed unsubscribe is not retried.
        if (_hubManager.State != EnConnectionState.Connected) return;
        
        try
        {
            // ConfigureAwait(false) prevents deadlocks from continuation on UI thread
            await _hubManager.UnsubscribeFromSymbolsAsync(
                new[] { symbolId },
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Silent failure - unsubscription is non-critical
        }
    }

    /// <summary>
    /// Event handler for incoming ticks from hub manager.
    /// Applies spread to ticks before caching.
    /// The hub sends raw Bid + SpreadType/SpreadValue; Ask is calculated per symbol here.
    /// </summary>
    private void OnSignalRTickReceived(object? sender, object? payload)
    {
        // Dispatch order matters: a batch is tried before a single tick, because TryExtractTicks
        // also accepts a single JSON object and wraps it in a one-item list. If this order were
        // swapped, batch payloads would reach the single-tick path.
        if (payload == null)
            return;
        
        // For a JSON object, this branch always wins, so SignalRTickReceived receives a
        // List<MarketTickQuote> rather than a single tick for JSON payloads.
        if (TryExtractTicks(payload, out var ticks))
        {
            // Apply spread to each tick before caching
            var ticksWithSpread = ApplySpreadToTicks(ticks);
            _tickService.ProcessIncomingTicks(ticksWithSpread);
            SignalRTickReceived?.Invoke(this, ticksWithSpread);
            return;
        }

        if (TryExtractTick(payload, out var tick))
        {
            var tickWithSpread = ApplySpreadToTick(tick);
            _tickService.ProcessIncomingTick(tickWithSpread);
            SignalRTickReceived?.Invoke(this, tickWithSpread);
            return;
        }

        // Payloads that cannot be read as ticks are still forwarded unchanged to
        // SignalRTickReceived listeners, but they never reach the tick cache.
        SignalRTickReceived?.Invoke(this, payload);
    }

    /// <summary>
    /// Applies symbol spread and updates symbol prices for a batch of ticks.
    /// Preserves broker's Bid price, applies spread to calculate Ask.
    /// </summary>
    private List<MarketTickQuote> ApplySpreadToTicks(IEnumerable<MarketTickQuote> ticks)
    {
        // The list is built eagerly, so the spread and the cache update run exactly once per tick
        // even if the result is enumerated more than once downstream.
        var result = new List<MarketTickQuote>();
        foreach (var tick in ticks)
        {
            result.Add(ApplySpreadToTick(tick));
        }

        return result;
    }

    /// <summary>
    /// Applies symbol spread to a single tick.
    /// </summary>
    private MarketTickQuote ApplySpreadToTick(MarketTickQuote tick)
    {
        // Every failure falls back to the tick as received, with its broker Ask, so one bad symbol
        // never stops a batch from being cached.
        try
        {
            // Get symbol from global cache
            var symbol = _symbolRepository.Get(tick.SymbolId);
            // A tick for a symbol not in the repository is passed through untouched: no spread,
            // and no symbol price update.
            if (symbol == null) return tick;
            
            // Update symbol cache with latest prices
            UpdateSymbolCachePrices(symbol, tick);
            
            // Get symbol parameters
            var parameters = _symbolParametersCache.Get(tick.SymbolId);
            // The symbol cache is already updated at this point, so Symbol.Ask holds the raw
            // broker Ask until the parameters load.
            if (parameters == null)
            {
                // Skip spread calculation if parameters not available
                // Symbol price is still updated, spread will be applied once parameters load
                return tick;
            }

            // Calculate Ask using spread (respects broker's Bid, applies configured spread)
            var askWithSpread = _profitCalculator.CalculateAskWithSpread(
                parameters.SpreadType,
                parameters.SpreadValue,
                symbol.Digits,
                tick.Bid,
                tick.Ask);

            // Create modified tick with spread applied
            tick.Ask = askWithSpread;
            // The spread is written into the incoming tick object itself, so any other holder of
            // that instance sees the adjusted Ask too.
            return tick;
        }
        catch(Exception ex)
        {
            _logger.Warning($"Failed to apply spread for SymbolId={tick.SymbolId}", ex);
            return tick;
        }
    }

    /// <summary>
    /// Update symbol cache with latest tick prices from SignalR.
    /// </summary>
    private void UpdateSymbolCachePrices(Symbol symbol, MarketTickQuote tick)
    {
        // The symbol is updated before the spread is applied, so Symbol.Ask stores the broker Ask
        // rather than the Ask with the spread. Only the tick carries the spread.
        try
        {
            // Update symbol prices from latest tick
            // These represent real-time market data from SignalR
            symbol.Bid = tick.Bid; // always use broker's bid price
            symbol.Ask = tick.Ask;
            // A null High or Low on the tick keeps the previous value instead of clearing it.
            symbol.High = tick.High ?? symbol.High;
            symbol.Low = tick.Low ?? symbol.Low;
            
            // Update quote time
            if (tick.Timestamp != default)
            {
                // A default Timestamp means "not supplied", so LastQuoteTime is left as it was
                // rather than reset to DateTime.MinValue.
                symbol.LastQuoteTime = tick.Timestamp;
            }
            
            // Update in global SymbolRepository cache
            _symbolRepository.Update(symbol);
        }
        catch (Exception ex)
        {
            _logger.Warning($"Failed to update symbol cache for SymbolId={tick.SymbolId}", ex);
        }
    }
    
    /// <summary>
    /// An empty array is returned on failure so callers never see a null out value.
    /// </summary>
    private static bool TryExtractTicks(
        object payload,
        out IEnumerable<MarketTickQuote> ticks)
    {
        ticks = Array.Empty<MarketTickQuote>();

        // Strongly typed payloads are used as they are, which lets a hub that has already
        // deserialized ticks skip the JSON path.
        if (payload is IEnumerable<MarketTickQuote> enumerable)
        {
            ticks = enumerable;
            return true;
        }

        if (TryGetPayloadJson(payload, out var json) &&
            TryParseTicksFromJson(json, out var parsed))
        {
            ticks = parsed;
            return true;
        }

        return false;
    }

    private static bool TryExtractTick(
        object payload,
        out MarketTickQuote tick)
    {
        tick = null!;

        // A direct MarketTickQuote would already have been caught as an enumerable only if it
        // implemented IEnumerable, so this check is the normal path for typed single ticks.
        if (payload is MarketTickQuote direct)
        {
            tick = direct;
            return true;
        }

        if (TryGetPayloadJson(payload, out var json) &&
            TryParseTickFromJson(json, out var parsed))
        {
            tick = parsed;
            return true;
        }

        return false;
    }

    private static bool TryGetPayloadJson(object payload, out string json)
    {
        json = string.Empty;

        // Only a string, a JsonElement or a non-empty byte array are treated as JSON. An empty
        // array is rejected here instead of producing an empty string to parse.
        switch (payload)
        {
            case string stringPayload:
                json = stringPayload;
                return true;
            case JsonElement jsonElement:
                json = ExtractJsonPayload(jsonElement);
                return true;
            case byte[] bytes when bytes.Length > 0:
                // The bytes are assumed to be UTF-8 encoded JSON text.
                json = System.Text.Encoding.UTF8.GetString(bytes);
                return true;
        }

        return false;
    }

    /// <summary>
    /// The raw JSON is tried first, and only then the contents of a value/data envelope. So
    /// {"value":{...}} parses even when the outer object is not a tick.
    /// </summary>
    private static bool TryParseTicksFromJson(string json, out List<MarketTickQuote> ticks)
    {
        ticks = new List<MarketTickQuote>();

        if (TryDeserializeTicks(json, out var deserialized))
        {
            ticks = deserialized;
            return true;
        }

        if (TryUnwrapJsonEnvelope(json, out var unwrapped) &&
            TryDeserializeTicks(unwrapped, out deserialized))
        {
            ticks = deserialized;
            return true;
        }

        return false;
    }

    private static bool TryParseTickFromJson(string json, out MarketTickQuote tick)
    {
        tick = null!;

        if (TryDeserializeTick(json, out var deserialized))
        {
            tick = deserialized;
            return true;
        }

        if (TryUnwrapJsonEnvelope(json, out var unwrapped) &&
            TryDeserializeTick(unwrapped, out deserialized))
        {
            tick = deserialized;
            return true;
        }

        return false;
    }

    /// <summary>
    /// This deserializes a JSON array of ticks, or a single MarketTickQuote wrapped in a
    /// one-item list.
    /// </summary>
    private static bool TryDeserializeTicks(string json, out List<MarketTickQuote> ticks)
    {
        ticks = new List<MarketTickQuote>();

        // Only an array is read as a list, so a single tick does not log a failed list parse.
        if (json.TrimStart().StartsWith('[') &&
            Infrastructure.Serialization.JsonSerializer.Instance.TryDeserialize<List<MarketTickQuote>>(json, out var tickList) && tickList != null)
        {
            tickList.RemoveAll(t => t == null);
            ticks = tickList;
            return true;
        }

        // A null result counts as failure, so a literal "null" payload falls through to the
        // envelope attempt.
        if (Infrastructure.Serialization.JsonSerializer.Instance.TryDeserialize<MarketTickQuote>(json, out var singleTick) && singleTick != null)
        {
            ticks.Add(singleTick);
            return true;
        }

        return false;
    }

    private static bool TryDeserializeTick(string json, out MarketTickQuote tick)
    {
        tick = null!;

        if (Infrastructure.Serialization.JsonSerializer.Instance.TryDeserialize<MarketTickQuote>(json, out var singleTick) && singleTick != null)
        {
            tick = singleTick;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false for blank input or malformed JSON. JsonException is the only exception caught
    /// here.
    /// </summary>
    private static bool TryUnwrapJsonEnvelope(string json, out string payloadJson)
    {
        payloadJson = string.Empty;

        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            // The document is disposed at the end of the block, so the payload is copied out as
            // raw text before it goes out of scope.
            using var document = JsonDocument.Parse(json);
            payloadJson = ExtractJsonPayload(document.RootElement);
            // A blank payload counts as failure, so an envelope with no usable contents is not
            // retried.
            return !string.IsNullOrWhiteSpace(payloadJson);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// "value" is checked before "data". When both are present, "value" wins; when neither is
    /// present, the whole element is returned.
    /// </summary>
    private static string ExtractJsonPayload(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object &&
            (TryGetPayloadProperty(element, "value", "Value", out var payloadElement)
             || TryGetPayloadProperty(element, "data", "Data", out payloadElement)))
        {
            return payloadElement.GetRawText();
        }

        return element.GetRawText();
    }

    private static bool TryGetPayloadProperty(
        JsonElement element,
        string lowerName,
        string upperName,
        out JsonElement payloadElement)
    {
        // Only the exact lower-case and Pascal-case spellings match, because JsonElement property
        // lookup is case-sensitive. "VALUE" is not found.
        if (element.TryGetProperty(lowerName, out payloadElement) ||
            element.TryGetProperty(upperName, out payloadElement))
        {
            return true;
        }

        payloadElement = default;
        return false;
    }
    #endregion
}
