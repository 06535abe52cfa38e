/*
 * Holds the last loaded news set in a concurrent map keyed by id and hands it out sorted newest
 * first.
 */
using System.Collections.Concurrent;
using BriveTra.Core.Models.Notifications.News;

namespace BriveTra.Notifications.News
{
    /// <summary>
    /// The news items loaded last, by id.
    /// </summary>
    public sealed class NewsRepository
    {
        private readonly ConcurrentDictionary<ulong, NewsItem> _items = new();

        public void ReplaceAll(IEnumerable<NewsItem> items)
        {
            // Clearing first means items absent from the new set disappear. Within one set, a
            // repeated id keeps its last item.
            _items.Clear();
            foreach (var item in items)
                _items[item.Id] = item;
        }

        /// <summary>
        /// ToList takes a snapshot, so later ReplaceAll calls do not change a list already
        /// returned.
        /// </summary>
        public IEnumerable<NewsItem> GetAll() => _items.Values.OrderByDescending(n => n.DateTime).ToList();
    }
}
