/*
 * Extends ObservableCollection so that a batch of adds, removes or replacements raises one Reset
 * collection-changed event plus Count and "Item[]" property changes, instead of one set per item.
 * The range methods write straight to the protected Items list, which skips the per-item events
 * the base class raises from its insert and remove overrides. The _suppressNotification flag also
 * swallows any OnCollectionChanged call made while it is set. BeginBulkUpdate and EndBulkUpdate
 * apply that flag to ordinary Add/Remove calls made in between, and EndBulkUpdate finishes with
 * the same Reset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace GARVARIA.UI.Helpers
{
    /// <summary>
    /// Observable collection that supports bulk operations with single notification
    /// </summary>
    public class BulkObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// While true, OnCollectionChanged drops the event. It is a single bool, not a count, so
        /// the finally block of any range method clears it, which also ends a suspension begun with
        /// BeginBulkUpdate.
        /// </summary>
        private bool _suppressNotification = false;

        /// <summary>
        /// Add multiple items with single collection changed notification
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            _suppressNotification = true;
            try
            {
                foreach (var item in items)
                {
                    // Adding to Items rather than calling Add bypasses InsertItem, so neither
                    // collection-changed nor property-changed events fire per item.
                    Items.Add(item);
                }
            }
            finally
            {
                // Clears the flag even if enumerating the input throws. The exception then skips
                // the notifications below, and items already added stay in the list unannounced.
                _suppressNotification = false;
            }

            // Single notification for all changes
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            // "Item[]" is the property name bindings watch for indexer changes; Count is raised
            // because the size may have changed.
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        }

        /// <summary>
        /// Remove multiple items with single collection changed notification
        /// </summary>
        public void RemoveRange(IEnumerable<T> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            _suppressNotification = true;
            try
            {
                foreach (var item in items)
                {
                    // Removes only the first equal occurrence of each item and ignores items not
                    // present. For example, [a, a, b] with input [a] becomes [a, b].
                    Items.Remove(item);
                }
            }
            finally
            {
                _suppressNotification = false;
            }

            // The Reset is raised even when nothing was actually removed.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        }

        /// <summary>
        /// Replace all items with single collection changed notification
        /// </summary>
        public void ReplaceAll(IEnumerable<T> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            _suppressNotification = true;
            try
            {
                // Clearing first means an empty input leaves the collection empty, still followed
                // by a single Reset.
                Items.Clear();
                foreach (var item in items)
                {
                    Items.Add(item);
                }
            }
            finally
            {
                _suppressNotification = false;
            }

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        }

        /// <summary>
        /// Suspend change notifications for bulk operations
        /// </summary>
        public void BeginBulkUpdate()
        {
            // Until EndBulkUpdate, public Add/Remove still change the list and raise Count and
            // "Item[]" property changes; only CollectionChanged events are held back.
            _suppressNotification = true;
        }

        /// <summary>
        /// Resume notifications and fire single reset notification
        /// </summary>
        public void EndBulkUpdate()
        {
            _suppressNotification = false;
            // Reset tells listeners to re-read the whole collection, since the individual changes
            // were never reported.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!_suppressNotification)
            {
                base.OnCollectionChanged(e);
            }
        }
    }
}
