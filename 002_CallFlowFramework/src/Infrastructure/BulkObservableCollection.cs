using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace CallFlowFramework.Infrastructure
{
    /// <summary>
    /// Inherits from ObservableCollection.
    /// Adds support for better working with large collections.
    /// This class implements a new method AddRange() and supresses the notification
    /// event handler (for infinity spinning) when adding objects inside AddRange().
    /// After all items are added at once the continer sends one NotifyCollectionChanged event.
    /// </summary>
    /// <typeparam name="T">The type of the collection</typeparam>
    public class BulkObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// While true, change notifications from individual adds are swallowed.
        /// </summary>
        private bool suspendNotification = false;

        /// <summary>
        /// Adds a new range of items to the collection.
        /// </summary>
        /// <param name="items">The items to add to the collection</param>
        public void AddRange(IEnumerable<T> items)
        {
            // Suppress per-item notifications so a large range raises one event instead of one per
            // item.
            suspendNotification = true;

            foreach (var item in items)
            {
                Add(item);
            }

            suspendNotification = false;

            // A single Reset tells bound views to reread the whole collection. It is raised even
            // when no items were added.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Raises the CollectionChanged event, if allowed.
        /// </summary>
        /// <param name="e">The event data to report in the event.</param>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!suspendNotification)
                base.OnCollectionChanged(e);
        }
    }
}
