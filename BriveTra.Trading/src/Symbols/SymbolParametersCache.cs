using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Symbols
{
    /// <summary>
    /// Bütün simvolların parametrlərini yaddaşda saxlayan thread-safe cache (singleton).<br/>
    /// Thread-safety: <c>ConcurrentDictionary</c>; toplu əməliyyatlar əlavə olaraq <c>lock</c> altında icra olunur.
    /// </summary>
    public sealed class SymbolParametersCache
    {
        // Lazy singleton (Lazy<T> + static property).
        private static readonly Lazy<SymbolParametersCache> _instance =
            new Lazy<SymbolParametersCache>(() => new SymbolParametersCache());

        /// <summary>
        /// Keyed by SymbolId only, so a second entry with the same id replaces or loses to the
        /// first depending on which write method is used.
        /// </summary>
        private readonly ConcurrentDictionary<SymbolId, SymbolParameters> _cache;
        /// <summary>
        /// Only the bulk methods take this lock; Add, AddOrUpdate, Remove and Clear do not, so they
        /// can interleave with a running AddRange or ReplaceAll.
        /// </summary>
        private readonly object _lockObject = new object();

        private SymbolParametersCache()
        {
            _cache = new ConcurrentDictionary<SymbolId, SymbolParameters>();
        }

        /// <summary>Singleton instance.</summary>
        public static SymbolParametersCache Instance => _instance.Value;

        /// <summary>Saxlanılan simvolların sayı.</summary>
        public int Count => _cache.Count;

        /// <summary>Parametrləri əlavə edir.</summary>
        /// <param name="parameters">Eyni SymbolId artıq varsa, mövcud qeyd dəyişmir.</param>
        public void Add(SymbolParameters parameters)
        {
            // TryAdd keeps the first entry for an id, so a later Add with changed parameters is
            // silently dropped; use AddOrUpdate to overwrite.
            if (parameters is null) throw new ArgumentNullException(nameof(parameters));
            // ConcurrentDictionary.TryAdd — add-only olur, update edə bilmir
            _cache.TryAdd(parameters.SymbolId, parameters);
        }

        /// <summary>Parametrləri əlavə edir və ya yeniləyir.</summary>
        public void AddOrUpdate(SymbolParameters parameters)
        {
            if (parameters is null) throw new ArgumentNullException(nameof(parameters));
            _cache[parameters.SymbolId] = parameters;
        }

        /// <summary>Toplu yükləmə — bir lock altında əlavə edir və ya yeniləyir.</summary>
        public void AddRange(IEnumerable<SymbolParameters> parametersList)
        {
            if (parametersList is null) throw new ArgumentNullException(nameof(parametersList));
            lock (_lockObject)
            {
                foreach (var p in parametersList)
                {
                    // A null element in the list throws NullReferenceException partway through,
                    // leaving the entries before it already written.
                    _cache[p.SymbolId] = p;
                }
            }
        }

        /// <summary>Yaddaşı təmizləyib verilən siyahı ilə yenidən doldurur.</summary>
        public void ReplaceAll(IEnumerable<SymbolParameters> parametersList)
        {
            if (parametersList is null) throw new ArgumentNullException(nameof(parametersList));
            lock (_lockObject)
            {
                // Readers without the lock can see a mix of old and new entries until the stale
                // ones are removed after the loop.
                var keep = new HashSet<SymbolId>();
                foreach (var p in parametersList)
                {
                    _cache[p.SymbolId] = p;
                    keep.Add(p.SymbolId);
                }
                foreach (var key in _cache.Keys)
                {
                    if (!keep.Contains(key)) _cache.TryRemove(key, out _);
                }
            }
        }

        /// <summary>Simvolun parametrlərini oxuyur. Tapılmayan simvol üçün <c>null</c> qaytarır.</summary>
        public SymbolParameters Get(SymbolId symbolId)
        {
            // Returns null for a missing id, so callers must check before use.
            _cache.TryGetValue(symbolId, out var result);
            return result;
        }

        /// <summary>Bütün simvolların parametrlərinin surətini <c>List&lt;T&gt;</c> kimi qaytarır.</summary>
        public IEnumerable<SymbolParameters> GetAll()
        {
            // The list is a snapshot; later writes do not show in it, and changing it does not
            // touch the cache.
            return new List<SymbolParameters>(_cache.Values);
        }

        /// <summary>Simvolu yaddaşdan silir; silindisə <c>true</c> qaytarır.</summary>
        public bool Remove(SymbolId symbolId)
        {
            return _cache.TryRemove(symbolId, out _);
        }

        /// <summary>Simvol yaddaşda varmı.</summary>
        public bool Exists(SymbolId symbolId)
        {
            return _cache.ContainsKey(symbolId);
        }

        /// <summary>Yaddaşı təmizləyir.</summary>
        public void Clear()
        {
            _cache.Clear();
        }
    }

}
