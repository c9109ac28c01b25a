/*
 * Holds orders in a bindable list that Xamarin.Forms views can read from other threads, and
 * reports how many distinct orders match the current search and filter. Merge and Delete apply
 * batches on the main thread with per-item notifications switched off, then raise a single Reset.
 * The base ListChanged event is routed to OnBaseListChanged, which recomputes CountDistinct and
 * raises CountDistinctChanged. Changing Filter or SearchQuery raises the same event directly.
 * Every constructor registers the list for collection synchronization with the private lock
 * object, so bound views reach it through SyncCallback.
 */
using DalraBex.Mobile.Common.Logging;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public class DataSource
        : BindingList<Order>
    {
        #region Enums

        /// <summary>
        /// Values are distinct powers of two from 1 to 16, with Undefined as 0.
        /// </summary>
        public enum OrderContext
        {
            Undefined = 0,
            Unassigned = 1,
            Assigned = 2,
            AssignedStop = 4,
            Scan = 8,
            Notification = 16
        }

        public enum OrderFilter
        {
            None = 0,
            TimeWindowInterceptToday = 1,
            UserAssignedNotViewed = 2
        }
        #endregion

        #region Properties

        /// <summary>
        /// Fixed at construction; nothing in this class reads it afterwards.
        /// </summary>
        public readonly OrderContext Context;

        OrderFilter _Filter;
        /// <summary>
        /// Setting a different value raises CountDistinctChanged with the recount; assigning the
        /// current value raises nothing.
        /// </summary>
        public OrderFilter Filter
        {
            get => _Filter;
            set
            {
                if (_Filter != value)
                {
                    _Filter = value;

                    CountDistinctChanged?.Invoke(this, new CountDistinctChangedEventArgs(CountDistinct));
                }
            }
        }

        string _SearchQuery = null;
        /// <summary>
        /// Like Filter, only a real change of value triggers a recount and CountDistinctChanged;
        /// the initial query is null.
        /// </summary>
        public string SearchQuery
        {
            get => _SearchQuery;
            set
            {
                if (_SearchQuery != value)
                {
                    _SearchQuery = value;

                    CountDistinctChanged?.Invoke(this, new CountDistinctChangedEventArgs(CountDistinct));
                }
            }
        }


        /// <summary>
        /// Counts each ID once, taking the first item with that ID in list order, and keeps it only
        /// if it passes both FitsSearch and FitsFilter; for example IDs 5, 5, 7 all matching give
        /// 2. It is recomputed on every read, so each access walks the whole list.
        /// </summary>
        public int CountDistinct
            => Items?
                .GroupBy(x => x.ID)
                .Select(y => y.First())
                .Where(z =>
                    (z.FitsSearch(SearchQuery) &&
                    z.FitsFilter(Filter)))?
                .Count() ?? default;

        #endregion


        #region Event Handlers

        public event System.EventHandler<CountDistinctChangedEventArgs> CountDistinctChanged;

        #endregion


        /// <summary>
        /// Lock object passed to EnableCollectionSynchronization and handed back to SyncCallback as
        /// its context.
        /// </summary>
        private object _syncContext = new object();


        #region Constructors

        /// <summary>
        /// All four constructors set Context, hook OnBaseListChanged and enable collection
        /// synchronization; the overloads differ only in the initial items and filter.
        /// </summary>
        public DataSource(OrderContext context)
            : base()
        {
            Context = context;

            // Subsribe to our BASE-Class ListChanged event
            this.ListChanged += OnBaseListChanged;

            // Enable sync on fx this object (BindingList<Order>)
            BindingBase.EnableCollectionSynchronization(this, _syncContext, SyncCallback);
        }

        public DataSource(OrderContext context, IList<Order> collection)
            : base(collection)
        {
            Context = context;

            // Subsribe to our BASE-Class ListChanged event
            this.ListChanged += OnBaseListChanged;

            // Enable sync on the collection-object it self (IList)
            BindingBase.EnableCollectionSynchronization(this, _syncContext, SyncCallback);
        }

        /// <summary>
        /// Filter is assigned before anyone could subscribe, so its change event has no listeners
        /// here.
        /// </summary>
        public DataSource(OrderContext context, OrderFilter filter)
            : base()
        {
            Context = context;
            Filter = filter;

            // Subsribe to our BASE-Class ListChanged event
            this.ListChanged += OnBaseListChanged;

            // Enable sync on the collection-object it self (IList)
            BindingBase.EnableCollectionSynchronization(this, _syncContext, SyncCallback);
        }

        public DataSource(OrderContext context, OrderFilter filter, IList<Order> collection)
            : base(collection)
        {
            Context = context;
            Filter = filter;

            // Subsribe to our BASE-Class ListChanged event
            this.ListChanged += OnBaseListChanged;

            // Enable sync on the collection-object it self (IList)
            BindingBase.EnableCollectionSynchronization(this, _syncContext, SyncCallback);
        }

        #endregion


        #region Instance Methods

        /// <summary>
        /// Items are matched with Equals. A match is replaced only when editing is allowed and the
        /// incoming item is ClientChanged or has a higher SyncVersion (existing 3, incoming 4
        /// replaces; incoming 3 not client-changed is skipped), and unmatched items are appended. A
        /// null or empty batch does nothing, not even a Reset.
        /// </summary>
        public async void Merge(IEnumerable<Order> items, CancellationToken cancellationToken = default)
            => await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (items?.Count() > 0)
                {
                    try
                    {
                        // Suppresses one ListChanged per item so bound views refresh once, through
                        // the Reset in finally.
                        this.RaiseListChangedEvents = false;

                        foreach (var item in items)
                        {
                            // check for existing equal item
                            var existing = this.FirstOrDefault(x => x.Equals(item));

                            if (existing is not null)
                            {
                                if (AllowEdit & (item.ClientChanged || existing.SyncVersion < item.SyncVersion))
                                {
                                    // update existing
                                    var index = IndexOf(existing);
                                    if (index >= 0 && index < Count)
                                        SetItem(index, item);
                                }
                            }
                            else
                            {
                                // add new
                                Add(item);
                            }

                            // Cancelling stops after the current item; the finally block still
                            // re-enables events and sends Reset for what was already applied.
                            if (cancellationToken.IsCancellationRequested)
                                return;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        new ErrorLog(ex, "Failed to perform DataSource MERGE operation:").Send(true);
                    }
                    finally
                    {
                        this.RaiseListChangedEvents = true;
                        // Reset also reaches OnBaseListChanged, which publishes the new
                        // CountDistinct; replacing an item alone would raise only ItemChanged,
                        // which that handler ignores.
                        this.OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, null));
                    }
                }
            });

        /// <summary>
        /// Does nothing when the list disallows removal, is empty, or the batch is null or empty.
        /// Null entries and items with no Equals match are skipped, and each match found is removed
        /// once.
        /// </summary>
        public async void Delete(IEnumerable<Order> items, CancellationToken cancellationToken = default)
        {
            if (AllowRemove)
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    if (this.Count > 0 && items?.Count() > 0)
                    {
                        try
                        {
                            this.RaiseListChangedEvents = false;

                            foreach (var item in items)
                            {
                                if (item is not null)
                                {
                                    var existing = this.FirstOrDefault(x => x.Equals(item));
                                    if (existing is not null)
                                    {
                                        Remove(existing);
                                    }


                                    if (cancellationToken.IsCancellationRequested)
                                        return;
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            new ErrorLog(ex, "Failed to perform DataSource DELETE operation:").Send(true);
                        }
                        finally
                        {
                            this.RaiseListChangedEvents = true;
                            this.OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, null));
                        }
                    }
                });
        }

        #endregion


        #region Helper Methods

        /// <summary>
        /// Called by Xamarin.Forms when bound views access the list; it runs the access under a
        /// lock on the registered context, treating reads and writes alike.
        /// </summary>
        protected void SyncCallback(System.Collections.IEnumerable collection, object context, System.Action accessMethod, bool writeAccess)
        {
            lock (context)
            {
                accessMethod?.Invoke();
            }
        }

        #endregion


        #region Event Handlers

        /// <summary>
        /// Recounts on additions, deletions and resets; ItemChanged and property-descriptor changes
        /// are not forwarded.
        /// </summary>
        void OnBaseListChanged(object sender, ListChangedEventArgs e)
        {
            switch (e.ListChangedType)
            {
                case ListChangedType.ItemAdded:
                case ListChangedType.ItemDeleted:
                case ListChangedType.Reset:
                    CountDistinctChanged?.Invoke(this, new CountDistinctChangedEventArgs(CountDistinct));
                    break;
            }
        }

        #endregion


        /// <summary>
        /// Runs only when the garbage collector finalizes the list; clears subscribers and detaches
        /// the base handler.
        /// </summary>
        ~DataSource()
        {
            // Unsubscribe events
            CountDistinctChanged = null;
            this.ListChanged -= OnBaseListChanged;
        }
    }

    /// <summary>
    /// Carries the CountDistinct value computed at the moment the event was raised.
    /// </summary>
    public class CountDistinctChangedEventArgs
        : System.EventArgs
    {
        public int Count { get; private set; }

        public CountDistinctChangedEventArgs(int count)
            : base()
            => this.Count = count;
    }
}
