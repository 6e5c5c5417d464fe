/*
 * Keeps one process-wide in-memory set of Symbol objects indexed twice, by SymbolId and by name
 * compared case-insensitively, and answers lookups and order-acceptance questions from it. Writers
 * take a single lock so that both dictionaries change together, while readers go straight to the
 * concurrent dictionaries without taking the lock. IsTradable resolves a symbol through either
 * index and hands it to EvaluateTradability, which runs volume, trading-window, status, mode and
 * type checks in a fixed order and returns the first denial reason or Allow. The per-field getters
 * return null, or SymbolVolumeRange.Empty, when the symbol is unknown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Symbols
{
    /// <summary>
    /// Simple thread-safe memory repository implementation.
    /// Singleton: <c>SymbolRepository.Instance</c>, Lazy&lt;T&gt; ilə thread-safe yaradılır.
    /// Simvollar həm Id, həm də ad (registr nəzərə alınmadan) üzrə indekslənir.
    /// </summary>
    public sealed class SymbolRepository : ISymbolRepository
    {
        // Lazy<T> — thread-safe lazy instance
        private static readonly Lazy<SymbolRepository> _instance =
            new Lazy<SymbolRepository>(() => new SymbolRepository());

        /// <summary>
        /// Primary index; Count, GetAll, Search, Exists and the Id-based getters all read from this
        /// dictionary only.
        /// </summary>
        private readonly ConcurrentDictionary<SymbolId, Symbol> _symbolsById;
        /// <summary>
        /// Secondary index by Symbol.Name, holding the same Symbol objects as the Id index; the
        /// locked write methods keep the two in step.
        /// </summary>
        private readonly ConcurrentDictionary<string, Symbol> _symbolsByName;

        /// <summary>İki indeksin birgə dəyişməsini sinxronlaşdırır.</summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// Private so the only instance is the one built by the Lazy field, whose default mode runs
        /// the factory once even under concurrent first access.
        /// </summary>
        private SymbolRepository()
        {
            _symbolsById = new ConcurrentDictionary<SymbolId, Symbol>();
            // OrdinalIgnoreCase makes "abc" and "ABC" the same key without depending on the
            // current culture, so every name-based lookup ignores case.
            _symbolsByName = new ConcurrentDictionary<string, Symbol>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Static, thread-safe singleton entry-point.</summary>
        public static SymbolRepository Instance => _instance.Value;

        /// <summary>Saxlanılan simvolların sayı (thread-safe snapshot).</summary>
        public int Count => _symbolsById.Count;

        # region Write Operations

        /// <summary>Add instrument</summary>
        public void Add(Symbol symbol)
        {
            if (symbol is null) throw new ArgumentNullException(nameof(symbol));

            // The two TryAdd calls are independent: an Id or a name (in any case) that is already
            // stored keeps its existing Symbol, and the duplicate is silently ignored in that
            // index.
            lock (_lockObject)
            {
                _symbolsById.TryAdd(symbol.Id, symbol);
                _symbolsByName.TryAdd(symbol.Name, symbol);
            }
        }

        /// <summary>Add bundle symbols fast</summary>
        public void AddRange(IEnumerable<Symbol> symbols)
        {
            if (symbols is null) throw new ArgumentNullException(nameof(symbols));

            // The whole batch runs under one lock so other writers cannot interleave, but
            // lock-free readers can see part of the batch before it finishes.
            lock (_lockObject)
            {
                foreach (var symbol in symbols)
                {
                    // A null element throws a NullReferenceException here, and the elements before
                    // it stay added.
                    _symbolsById.TryAdd(symbol.Id, symbol);
                    _symbolsByName.TryAdd(symbol.Name, symbol);
                }
            }
        }

        /// <summary>Simvolu yeniləyir (köhnə ad ad indeksindən silinir)</summary>
        public void Update(Symbol symbol)
        {
            if (symbol is null) throw new ArgumentNullException(nameof(symbol));

            lock (_lockObject)
            {
                // The old name must go first, otherwise a renamed symbol would stay reachable
                // under its previous name; for an unchanged name the key is simply re-inserted
                // below.
                if (_symbolsById.TryGetValue(symbol.Id, out var existing))
                {
                    // Ad dəyişə bilər: ad indeksindən köhnə adı sil
                    _symbolsByName.TryRemove(existing.Name, out _);
                }

                // Indexer assignment overwrites or inserts, so Update also adds a symbol whose Id
                // was not present.
                _symbolsById[symbol.Id] = symbol;
                _symbolsByName[symbol.Name] = symbol;
            }
        }

        /// <inheritdoc />
        public void AddOrUpdate(Symbol symbol)
        {
            if (symbol is null) throw new ArgumentNullException(nameof(symbol));

            lock (_lockObject)
            {
                // Same steps as Update: drop the stored symbol's name, then overwrite both
                // indexes.
                if (_symbolsById.TryGetValue(symbol.Id, out var existing))
                {
                    _symbolsByName.TryRemove(existing.Name, out _);
                }

                _symbolsById[symbol.Id] = symbol;
                _symbolsByName[symbol.Name] = symbol;
            }
        }

        /// <summary>Silmək</summary>
        public bool Remove(SymbolId symbolId)
        {
            lock (_lockObject)
            {
                // The name to remove is taken from the stored Symbol, so the name entry is found
                // even though the caller passes only the Id.
                if (_symbolsById.TryRemove(symbolId, out var symbol))
                {
                    _symbolsByName.TryRemove(symbol.Name, out _);
                    return true;
                }
                return false;
            }
        }
        #endregion

        #region Read Operations - Query Methods

        /// <summary>Id-yə görə simvolu oxu</summary>
        public Symbol Get(SymbolId symbolId)
        {
            _symbolsById.TryGetValue(symbolId, out var result);
            return result; // null if not found
        }

        /// <summary>Ada görə simvolu oxu (registr nəzərə alınmır).</summary>
        public Symbol GetByName(string symbolName)
        {
            if (string.IsNullOrWhiteSpace(symbolName))
                return null;

            // Blank or null names return null before this call, which keeps a null key away from
            // the dictionary, where it would throw.
            _symbolsByName.TryGetValue(symbolName, out var result);
            return result; // null if not found
        }
        
        #endregion

        #region Query Helpers

        /// <summary>Bütün <c>Symbol</c> obyektlərinin surətini siyahı kimi qaytarır</summary>
        public IEnumerable<Symbol> GetAll()
        {
            // Copies the values into a new list, so callers can enumerate or change the result
            // without affecting the repository; the Symbol objects themselves are shared.
            return new List<Symbol>(_symbolsById.Values);
        }

        /// <summary>Name və Description üzrə axtarış; boş sorğu bütün simvolları qaytarır</summary>
        public IEnumerable<Symbol> Search(string query)
        {
            // A null or blank query returns every symbol, through the same copy that GetAll makes.
            if (string.IsNullOrWhiteSpace(query))
                return GetAll();

            // Only surrounding whitespace is trimmed and the query is matched as one substring,
            // e.g. "usd" matches the names "EURUSD" and "USDJPY".
            var normalizedQuery = query.Trim();
            var results = new List<Symbol>(_symbolsById.Count);

            foreach (var symbol in _symbolsById.Values)
            {
                // StringComparison.OrdinalIgnoreCase — culture-dan asılı olmayan müqayisə
                if (symbol.Name.IndexOf(normalizedQuery, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    results.Add(symbol);
                    // continue keeps a symbol whose Name and Description both match from being
                    // added twice.
                    continue;
                }

                // Description may be null, so that case counts as no match instead of throwing.
                if (symbol.Description != null &&
                    symbol.Description.IndexOf(normalizedQuery, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    results.Add(symbol);
                }
            }

            return results;
        }

        /// <summary>Check existence</summary>
        public bool Exists(SymbolId symbolId)
        {
            return _symbolsById.ContainsKey(symbolId);
        }

        /// <summary>SymbolName varlığı</summary>
        public bool ExistsByName(string symbolName)
        {
            if (string.IsNullOrWhiteSpace(symbolName))
                return false;
            return _symbolsByName.ContainsKey(symbolName);
        }
        
        /// <summary>Clear</summary>
        public void Clear()
        {
            lock (_lockObject)
            {
                _symbolsById.Clear();
                _symbolsByName.Clear();
            }
        }


        /// <summary>Simvolun həcm aralığı; tapılmasa <c>SymbolVolumeRange.Empty</c>.</summary>
        public SymbolVolumeRange GetVolumeRange(SymbolId symbolId)
        {
            if (!_symbolsById.TryGetValue(symbolId, out var symbol))
                return SymbolVolumeRange.Empty;

            // The range is built from the symbol's volume fields as they are at the moment of the
            // call.
            return new SymbolVolumeRange(symbol.MinVolume, symbol.MaxVolume, symbol.VolumeStep);
        }

        /// <summary>Volume range - name-based overload.</summary>
        public SymbolVolumeRange GetVolumeRange(string symbolName)
        {
            if (string.IsNullOrWhiteSpace(symbolName))
                return SymbolVolumeRange.Empty;

            if (!_symbolsByName.TryGetValue(symbolName, out var symbol))
                return SymbolVolumeRange.Empty;

            return new SymbolVolumeRange(symbol.MinVolume, symbol.MaxVolume, symbol.VolumeStep);
        }

        /// <summary>Simvolun ticarət vaxtları; tapılmasa <c>null</c>.</summary>
        public TradingTimes GetTradingTimes(SymbolId symbolId)
        {
            if (!_symbolsById.TryGetValue(symbolId, out var symbol))
                return null;

            return symbol.TradingTimes;
        }

        /// <summary>Trading times - name-based overload.</summary>
        public TradingTimes GetTradingTimes(string symbolName)
        {
            if (string.IsNullOrWhiteSpace(symbolName))
                return null;

            if (!_symbolsByName.TryGetValue(symbolName, out var symbol))
                return null;

            return symbol.TradingTimes;
        }

        /// <inheritdoc />
        public EnTradeStatus? GetTradeStatus(SymbolId symbolId)
        {
            // Null stands for an unknown Id, which keeps "not found" apart from every enum value.
            if (!_symbolsById.TryGetValue(symbolId, out var symbol)) return null;
            return symbol.TradeStatus;
        }

        /// <inheritdoc />
        public EnTradeStatus? GetTradeStatus(string symbolName)
        {
            if (string.IsNullOrWhiteSpace(symbolName)) return null;
            if (!_symbolsByName.TryGetValue(symbolName, out var symbol)) return null;
            return symbol.TradeStatus;
        }

        /// <inheritdoc />
        public EnTradeType? GetTradeType(SymbolId symbolId)
        {
            if (!_symbolsById.TryGetValue(symbolId, out var symbol)) return null;
            return symbol.TradeType;
        }

        /// <inheritdoc />
        public EnTradeType? GetTradeType(string symbolName)
        {
            if (string.IsNullOrWhiteSpace(symbolName)) return null;
            if (!_symbolsByName.TryGetValue(symbolName, out var symbol)) return null;
            return symbol.TradeType;
        }

        /// <inheritdoc />
        public EnTradeMode? GetTradeMode(SymbolId symbolId)
        {
            if (!_symbolsById.TryGetValue(symbolId, out var symbol)) return null;
            return symbol.TradeMode;
        }

        /// <inheritdoc />
        public EnTradeMode? GetTradeMode(string symbolName)
        {
            if (string.IsNullOrWhiteSpace(symbolName)) return null;
            if (!_symbolsByName.TryGetValue(symbolName, out var symbol)) return null;
            return symbol.TradeMode;
        }


        /// <summary>
        /// Decides whether an order of the given volume and side would be accepted for
        /// the symbol: volume limits and step, trading hours, expiry, status, mode and type.
        /// </summary>
        /// <param name="symbolId">Target instrument ID.</param>
        /// <param name="volume">Proposed order volume.</param>
        /// <param name="side">Order side.</param>
        /// <param name="utcNow">Optional UTC test clock; defaults to <c>DateTime.UtcNow</c>.</param>
        public SymbolTradabilityResult IsTradable(SymbolId symbolId, double volume, EnSideType side, DateTime? utcNow = null)
        {
            // An unknown Id comes back as a SymbolNotFound denial instead of an exception or null.
            if (!_symbolsById.TryGetValue(symbolId, out var symbol))
            {
                return SymbolTradabilityResult.Deny(EnTradabilityReason.SymbolNotFound);
            }
            return EvaluateTradability(symbol, volume, side, utcNow);
        }

        /// <summary>Name-based overload of <see cref="IsTradable(SymbolId,double,EnSideType,DateTime?)"/>.</summary>
        public SymbolTradabilityResult IsTradable(string symbolName, double volume, EnSideType side, DateTime? utcNow = null)
        {
            if (string.IsNullOrWhiteSpace(symbolName))
            {
                // Blank names are denied the same way as unknown ones, without a dictionary
                // lookup.
                return SymbolTradabilityResult.Deny(EnTradabilityReason.SymbolNotFound);
            }
            if (!_symbolsByName.TryGetValue(symbolName, out var symbol))
            {
                return SymbolTradabilityResult.Deny(EnTradabilityReason.SymbolNotFound);
            }
            return EvaluateTradability(symbol, volume, side, utcNow);
        }

        // ------------------------------------------------------------------ internals
        private const double VolumeEpsilon = 1e-9;

        /// <summary>
        /// Checks run in a fixed order and the first failure decides the reason, so a bad volume on
        /// a closed market reports the volume problem, not MarketClosed.
        /// </summary>
        private static SymbolTradabilityResult EvaluateTradability(
            Symbol symbol, double volume, EnSideType side, DateTime? utcNow)
        {
            // 1) Volume sanity (finite, positive).
            if (!IsFinitePositive(volume))
            {
                // Zero, negative, NaN and infinite volumes stop here, so the arithmetic below
                // never sees them.
                return SymbolTradabilityResult.Deny(EnTradabilityReason.VolumeInvalid);
            }

            double min = symbol.MinVolume;
            double max = symbol.MaxVolume;
            // With no positive VolumeStep, MinVolume serves as the step; if both are zero or
            // below, step is not positive and the step check is skipped.
            double step = symbol.VolumeStep > 0d ? symbol.VolumeStep : min; // fallback: min volume

            // 2) Min volume: instrument's floor.
            if (min > 0d && volume + VolumeEpsilon < min)
            {
                // VolumeEpsilon absorbs floating-point noise: with min 0.01, a volume of
                // 0.0099999999995 plus 1e-9 reaches 0.01 and passes.
                return SymbolTradabilityResult.Deny(EnTradabilityReason.VolumeBelowMinimum);
            }

            // 3) Max volume: instrument's ceiling (0 == unlimited).
            if (max > 0d && volume - VolumeEpsilon > max)
            {
                // A MaxVolume of zero or below means there is no upper limit.
                return SymbolTradabilityResult.Deny(EnTradabilityReason.VolumeAboveMaximum);
            }

            // 4) Volume step: must land on a step multiple relative to min.
            if (step > 0d)
            {
                // The offset is measured from min, so with min 0.01 and step 0.02 the accepted
                // volumes are 0.01, 0.03, 0.05 and so on; with no positive min it is measured from
                // zero.
                double delta = min > 0d ? (volume - min) : volume;
                if (delta < -VolumeEpsilon)
                {
                    return SymbolTradabilityResult.Deny(EnTradabilityReason.VolumeBelowMinimum);
                }

                // A modulus within epsilon of 0 or of step counts as on-step, because the rounding
                // of % can land on either side: min 0.01, step 0.02 and volume 0.04 give delta
                // 0.03 and modulus 0.01, which is denied.
                double modulus = Math.Abs(delta) % step;
                if (modulus > VolumeEpsilon && step - modulus > VolumeEpsilon)
                {
                    return SymbolTradabilityResult.Deny(EnTradabilityReason.VolumeNotMultipleOfStep);
                }
            }

            // 5) Trading-hours window.
            if (!IsInsideTradingWindow(symbol.TradingTimes, utcNow ?? DateTime.UtcNow))
            {
                // MarketClosed covers an expired symbol as well as a time outside the weekly
                // window or inside a daily closing slot, since IsInsideTradingWindow checks all
                // three.
                return SymbolTradabilityResult.Deny(EnTradabilityReason.MarketClosed);
            }

            // 6) Trade status (enabled/disabled).
            if (symbol.TradeStatus != EnTradeStatus.Open)
            {
                // Every status other than Open is denied.
                return SymbolTradabilityResult.Deny(EnTradabilityReason.TradeStatusClosed);
            }

            // 7) Trade mode vs. side.
            if (!IsSideAllowed(symbol.TradeMode, side))
            {
                // IsSideAllowed refuses every mode it does not list, so Sell passes only under
                // BuySellMode.
                return SymbolTradabilityResult.Deny(EnTradabilityReason.SideNotAllowedByTradeMode);
            }

            // 8) Trade type: a close-only symbol cannot be opened.
            if (symbol.TradeType == EnTradeType.JustClose)
            {
                // Checked after the mode, so a close-only symbol with a refused side reports the
                // mode reason first.
                return SymbolTradabilityResult.Deny(EnTradabilityReason.TradeTypeJustClose);
            }

            return SymbolTradabilityResult.Allow();
        }

        /// <summary>
        /// value &gt; 0 already rejects NaN, because every comparison with NaN is false; positive
        /// infinity still needs the IsInfinity check.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static bool IsFinitePositive(double value)
            => value > 0d && !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// BuyOnlyMode and BuyFixing accept only Buy, BuySellMode accepts both sides, and any other
        /// mode refuses both.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static bool IsSideAllowed(EnTradeMode mode, EnSideType side) => mode switch
        {
            EnTradeMode.BuyOnlyMode => side == EnSideType.Buy,
            EnTradeMode.BuyFixing => side == EnSideType.Buy,
            EnTradeMode.BuySellMode => true,
            _ => false,
        };

        private static bool IsInsideTradingWindow(TradingTimes times, DateTime utcNow)
        {
            // Null TradingTimes = "always tradable" (no schedule configured).
            if (times is null)
            {
                // A symbol without a schedule skips the expiry, weekly and daily checks.
                return true;
            }

            // Expiry (calendar date): if EnableExpiry && ExpiryDate has passed - deny.
            if (times.EnableExpiry)
            {
                if (times.ExpiryDate.HasValue)
                {
                    // The comparison is by UTC calendar date, so the symbol stays tradable through
                    // the whole expiry day and is refused from the next UTC day.
                    var today = DateOnly.FromDateTime(utcNow);
                    if (today > times.ExpiryDate.Value)
                    {
                        return false;
                    }
                }
                // EnableExpiry true w/o date = no constraint
            }

            // Minutes since Sunday 00:00 UTC, since DayOfWeek numbers Sunday as 0: Monday 09:30
            // gives 1*1440 + 570 = 2010.
            int nowMinutesOfWeek = ((int)utcNow.DayOfWeek) * 24 * 60 + utcNow.Hour * 60 + utcNow.Minute;

            // Weekly window is checked only when at least one weekly field is configured.
            bool wantsWeekly = !(times.WeeklyOpenFrom == default && times.WeeklyCloseTo == default &&
                                 times.WeeklyOpenDay == 0 && times.WeeklyCloseDay == 0);

            // The weekly check is skipped only when all four weekly fields are at their defaults,
            // so an open and close both at Sunday 00:00 reads as no schedule.
            if (wantsWeekly)
            {
                // Open and close go onto the same minute-of-week scale as now, e.g. Friday 22:00
                // gives 5*1440 + 1320 = 8520.
                int openMin = (int)times.WeeklyOpenDay * 24 * 60 + times.WeeklyOpenFrom.Hour * 60 + times.WeeklyOpenFrom.Minute;
                int closeMin = (int)times.WeeklyCloseDay * 24 * 60 + times.WeeklyCloseTo.Hour * 60 + times.WeeklyCloseTo.Minute;

                // Equal open and close minutes mean no weekly restriction rather than an empty
                // window.
                if (openMin != closeMin)
                {
                    // Open Friday 22:00 (8520) with close Sunday 22:00 (1320) wraps the week end,
                    // so now passes when it is at least 8520 or below 1320; the close minute
                    // itself is outside the window.
                    bool weeklyOk = openMin < closeMin
                        ? nowMinutesOfWeek >= openMin && nowMinutesOfWeek < closeMin
                        : nowMinutesOfWeek >= openMin || nowMinutesOfWeek < closeMin; // wrap around week boundary

                    if (!weeklyOk)
                    {
                        return false;
                    }
                }
            }

            // Daily closing-times: if the current minute of day falls inside any configured
            // daily closing window, the instrument is closed.
            var daily = times.DailyClosingTimes;
            if (daily is not null && daily.Count > 0)
            {
                // Daily slots use the UTC minute of day and ignore the weekday, so each slot
                // applies on every day.
                int nowMinOfDay = utcNow.Hour * 60 + utcNow.Minute;
                for (int i = 0; i < daily.Count; i++)
                {
                    var slot = daily[i];
                    int dFrom = slot.From.Hour * 60 + slot.From.Minute;
                    int dTo = slot.To.Hour * 60 + slot.To.Minute;
                    if (dFrom == dTo)
                    {
                        // A slot whose From and To are the same minute closes nothing.
                        continue; // zero-length window: ignored
                    }

                    // A slot of 23:00 to 01:00 (1380 to 60) wraps midnight, so 23:30 (1410) and
                    // 00:30 (30) are both inside it; the To minute itself is already open again.
                    bool inside = dFrom < dTo
                        ? nowMinOfDay >= dFrom && nowMinOfDay < dTo
                        : nowMinOfDay >= dFrom || nowMinOfDay < dTo; // wraps midnight

                    if (inside)
                    {
                        return false;
                    }
                }
            }

            // The time is accepted once no expiry, weekly or daily rule has refused it.
            return true;
        }
        #endregion
    }
}
