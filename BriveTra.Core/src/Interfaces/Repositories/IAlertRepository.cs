/*
 * Declares a store of alerts keyed by ulong id. It has separate add, update and add-or-update
 * writes, a removal that reports success as a bool, and queries by symbol or for active alerts.
 */
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Repositories
{
    /// <summary>
    /// Interface for alert repository.
    /// </summary>
    public interface IAlertRepository
    {
        int Count { get; }

        void Add(Alert alert);

        void Update(Alert alert);

        void AddOrUpdate(Alert alert);

        bool Remove(ulong alertId);

        Alert Get(ulong alertId);

        System.Collections.Generic.IEnumerable<Alert> GetAll();

        System.Collections.Generic.IEnumerable<Alert> GetUnreadBySymbolId(SymbolId symbolId);

        System.Collections.Generic.IEnumerable<Alert> GetActiveByAccountId();

        bool Exists(ulong alertId);

        void Clear();
    }
}
