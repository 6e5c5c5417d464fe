/*
 * Keeps news items in memory, keyed by id, in a ConcurrentDictionary; it mirrors AlertRepository
 * without the query methods. Add keeps the first item stored for an id, Update writes only an id
 * that already exists, and AddOrUpdate always overwrites. NewsService writes through AddOrUpdate
 * and reads through Get, which makes this store its cache.
 */
using System.Collections.Concurrent;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Notifications.News;

namespace BriveTra.Notifications.News
{
    public sealed class NewsRepository : INewsRepository
    {
        /// <summary>
        /// The model type is spelled out in full because, inside this namespace, the bare name News
        /// refers to the namespace, not the class.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, Core.Models.Notifications.News.News> _news;
        private readonly object _lockObject = new object();

        public NewsRepository()
        {
            _news = new ConcurrentDictionary<ulong, Core.Models.Notifications.News.News>();
        }

        public int Count => _news.Count;

        public void Add(Core.Models.Notifications.News.News news)
        {
            if (news == null)
                throw new ArgumentNullException(nameof(news));

            // A duplicate id makes TryAdd return false, which is ignored, so the stored item stays
            // unchanged.
            _news.TryAdd(news.Id, news);
        }

        public void Update(Core.Models.Notifications.News.News news)
        {
            if (news == null)
                throw new ArgumentNullException(nameof(news));

            if (_news.ContainsKey(news.Id))
            {
                // An id that is not already stored is ignored.
                _news[news.Id] = news;
            }
        }

        public void AddOrUpdate(Core.Models.Notifications.News.News news)
        {
            if (news == null)
                throw new ArgumentNullException(nameof(news));

            // The indexer inserts or replaces, so the last write for an id wins.
            _news[news.Id] = news;
        }

        public bool Remove(ulong newsId)
        {
            // Returns false when the id was not stored.
            return _news.TryRemove(newsId, out _);
        }

        public Core.Models.Notifications.News.News Get(ulong newsId)
        {
            _news.TryGetValue(newsId, out var news);
            // A missing id gives null; NewsService treats that as a cache miss.
            return news;
        }

        public IEnumerable<Core.Models.Notifications.News.News> GetAll()
        {
            return _news.Values;
        }

        public bool Exists(ulong newsId)
        {
            return _news.ContainsKey(newsId);
        }

        public void Clear()
        {
            _news.Clear();
        }
    }
}
