/*
 * Keeps alerts in memory, keyed by alert id, in a ConcurrentDictionary so that single calls from
 * several threads do not corrupt the map. Add keeps the first alert stored for an id, Update
 * replaces only an id that already exists, and AddOrUpdate always writes. The query methods filter
 * the dictionary's Values on each call.
 */
using System.Collections.Concurrent;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Notifications.Alerts
{
    public sealed class AlertRepository : IAlertRepository
    {
        private readonly ConcurrentDictionary<ulong, Alert> _alerts;
        private readonly object _lockObject = new object();

        public AlertRepository()
        {
            _alerts = new ConcurrentDictionary<ulong, Alert>();
        }

        public int Count => _alerts.Count;

        public void Add(Alert alert)
        {
            if (alert == null)
                throw new ArgumentNullException(nameof(alert));

            // TryAdd returns false for an id that is already present, and that result is ignored.
            // A second Add with the same id therefore leaves the first alert in place without any
            // error.
            _alerts.TryAdd(alert.Id, alert);
        }

        public void Update(Alert alert)
        {
            if (alert == null)
                throw new ArgumentNullException(nameof(alert));

            if (_alerts.ContainsKey(alert.Id))
            {
                // An unknown id is ignored; use AddOrUpdate to insert.
                _alerts[alert.Id] = alert;
            }
        }

        public void AddOrUpdate(Alert alert)
        {
            if (alert == null)
                throw new ArgumentNullException(nameof(alert));

            _alerts[alert.Id] = alert;
        }

        public bool Remove(ulong alertId)
        {
            return _alerts.TryRemove(alertId, out _);
        }

        public Alert Get(ulong alertId)
        {
            _alerts.TryGetValue(alertId, out var alert);
            // A missing id returns null rather than throwing.
            return alert;
        }

        public IEnumerable<Alert> GetAll()
        {
            return _alerts.Values;
        }

        public IEnumerable<Alert> GetUnreadBySymbolId(SymbolId symbolId)
        {
            // Selects alerts whose SymbolId matches and whose Enabled flag is false.
            return _alerts.Values.Where(a => a.SymbolId == symbolId && !a.Enabled);
        }

        public IEnumerable<Alert> GetActiveByAccountId()
        {
            // No account filter is applied here: every alert with Enabled set to true is returned.
            return _alerts.Values.Where(a => a.Enabled);
        }

        public bool Exists(ulong alertId)
        {
            return _alerts.ContainsKey(alertId);
        }

        public void Clear()
        {
            _alerts.Clear();
        }
    }
}
