/*
 * Keeps alerts in a thread-safe map keyed by alert id, so updates pushed from the events socket
 * and REST replies can write concurrently.
 */
using System.Collections.Concurrent;
using BriveTra.Core.Models.Notifications.Alerts;

namespace BriveTra.Notifications.Alerts
{
    /// <summary>
    /// The account's alerts, by id.
    /// </summary>
    public sealed class AlertRepository
    {
        private readonly ConcurrentDictionary<ulong, Alert> _alerts = new();

        /// <summary>
        /// The indexer set inserts or overwrites, so a second alert with the same id replaces the
        /// first.
        /// </summary>
        public void AddOrUpdate(Alert alert) => _alerts[alert.Id] = alert;

        /// <summary>
        /// Returns false when the id is absent; that is not an error.
        /// </summary>
        public bool Remove(ulong alertId) => _alerts.TryRemove(alertId, out _);

        public void Clear() => _alerts.Clear();
    }
}
