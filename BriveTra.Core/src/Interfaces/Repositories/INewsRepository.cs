/*
 * Declares a store of news items keyed by ulong id, with the same add, update, add-or-update,
 * remove, get, exists and clear operations as the alert store.
 */
using BriveTra.Core.Models.Notifications.News;

namespace BriveTra.Core.Interfaces.Repositories
{
    /// <summary>
    /// Interface for news repository.
    /// </summary>
    public interface INewsRepository
    {
        int Count { get; }

        void Add(News news);

        void Update(News news);

        void AddOrUpdate(News news);

        bool Remove(ulong newsId);

        News Get(ulong newsId);

        System.Collections.Generic.IEnumerable<News> GetAll();

        bool Exists(ulong newsId);

        void Clear();
    }
}
