/*
 * Helpers that wire attach/detach callbacks to collection changes and dependency property changes,
 * add items in bulk, read a dictionary with a fallback value, and bring a collection in line with
 * a fresh item list. The collection handlers keep a snapshot of the last known contents, captured
 * in the closure, because Reset events carry no old items. RefreshCollection pairs new items with
 * existing ones, removes the unpaired old ones, adds the unpaired new ones, then refreshes the
 * pairs, and returns all three groups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using JalteNix.GuiTest;

namespace JalteNix
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// attachedItems are the items already attached. A Reset (Clear) lists no old items, so
        /// the handler keeps the collection's items after each change to detach them then.
        /// </summary>
        public static NotifyCollectionChangedEventHandler AutoAttachDetachCol<T>(Action<T, bool> attachFunction, IEnumerable<T> attachedItems = null)
        {
            var attached = (attachedItems ?? new T[0]).ToArray();
            return (sender, args) =>
            {
                if (args.Action == NotifyCollectionChangedAction.Move) return; // nem lehet oda-vissza mezolni oket

                // Replace reports both lists, so the old item is detached before the new one is
                // attached.
                var oldItems = args.Action == NotifyCollectionChangedAction.Reset ? attached : args.OldItems?.OfType<T>();
                if (oldItems != null)
                    foreach (T item in oldItems)
                        attachFunction(item, false);

                if (args.NewItems != null)
                    foreach (T item in args.NewItems.OfType<T>())
                        attachFunction(item, true);

                // The snapshot is retaken after every change that is handled, which requires the
                // sender to be enumerable; the next Reset detaches exactly this set.
                attached = ((System.Collections.IEnumerable)sender).OfType<T>().ToArray();
            };
        }

        /// <summary>
        /// Helper method for CollectionChanged event.
        /// </summary>
        public static void AutoAttachDetach<T>(this INotifyCollectionChanged col, Action<T, bool> attachFunction, IEnumerable<T> attachedItems = null)
        {
            col.CollectionChanged += AutoAttachDetachCol<T>(attachFunction, attachedItems);
        }

        public static void AutoAttachDetach<T>(this ObservableCollection<T> col, Action<T, bool> attachFunction)
        {
            // Items already present are attached first and passed in as the initial snapshot, so a
            // Reset that comes before any other change still detaches them.
            foreach (T item in col) attachFunction(item, true);

            ((INotifyCollectionChanged)col).AutoAttachDetach(attachFunction, col.ToArray());
        }

        public static void AutoAttachDetach<T>(this SafeObservable<T> col, Action<T, bool> attachFunction)
        {
            foreach (T item in col) attachFunction(item, true);

            ((INotifyCollectionChanged)col).AutoAttachDetach(attachFunction, col.ToArray());
        }

        /// <summary>
        /// Extension method that adds multiple items to the collection
        /// </summary>
        public static void AddRange<T>(this ObservableCollection<T> col, IEnumerable<T> items)
        {
            // Add is called once per item, so an ObservableCollection raises one CollectionChanged
            // event per item rather than a single batch.
            foreach (T item in items) col.Add(item);
        }

        /// <summary>
        /// Extension method that adds multiple items to the collection
        /// </summary>
        public static void AddRange<T>(this SafeObservable<T> col, IEnumerable<T> items)
        {
            foreach (T item in items) col.Add(item);
        }

        /// <summary>
        /// If value changes then call attachMethod(oldValue, false) and attachMethod(newValue, true) if not null
        /// </summary>
        public static DependencyPropertyChangedEventHandler AutoAttachDetachProp<TPropertyType>(Action<TPropertyType, bool> attachMethod)
        {
            return (sender, args) =>
            {
                // The old value is detached before the new one is attached. Values of other types,
                // including null, get no callback.
                if (args.OldValue != null && args.OldValue is TPropertyType)
                    attachMethod((TPropertyType)args.OldValue, false);

                if (args.NewValue != null && args.NewValue is TPropertyType)
                    attachMethod((TPropertyType)args.NewValue, true);
            };
        }

        /// <summary>
        /// Returns a function ready to be used in DependencyPropertyChangedEventHandler.
        /// </summary>
        /// <typeparam name="T">Type that attachMethod requires</typeparam>
        /// <param name="attachMethod">Method to be called on assigning new value</param>
        /// <returns></returns>
        public static DependencyPropertyChangedEventHandler AutoAttach<T>(Action<T> attachMethod)
        {
            return (sender, args) =>
            {
                // NewValue is cast directly, so a value of another type throws
                // InvalidCastException. The previous value gets no callback.
                if (args.NewValue != null)
                    attachMethod((T)args.NewValue);
            };
        }

        /// <summary>
        /// Same as TryGetValue, with an optional defaultValue returned if key is not found
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>
            (this Dictionary<TKey, TValue> dict, TKey key, TValue defaultValue = default(TValue))
        {
                TValue val;
                bool isFound = dict.TryGetValue(key, out val);
                return isFound ? val : defaultValue;
        }

        public static ListChangeResult<T> RefreshCollection<T, TBase>(this ICollection<TBase> collection, IEnumerable<T> currentItemsEnum)
            where T : class, IListItem<T>, TBase
        {
            T[] currentItems = currentItemsEnum.ToArray();

            // New items are matched to existing ones with their own Equals. Because the generator
            // is identity, unmatched new objects go into the collection as they are and skip the
            // refresher as the same reference. Matched existing items copy data through
            // RefreshDataFrom.
            return RefreshCollection<T, T>(new FilteredCollection<TBase, T>(collection),
                currentItems,
                (x, y) => y.Equals(x),
                x => x,
                (oldItem, newItem) => oldItem.RefreshDataFrom(newItem)
            );
        }

        public static ListChangeResult<TColItem> RefreshCollection<TNewItem, TColItem>(this ICollection<TColItem> collection, TNewItem[] currentItems, Func<TColItem, TNewItem, bool> equals, Func<TNewItem, TColItem> generator, Action<TColItem, TNewItem> refresher)
            where TNewItem : class
            where TColItem : class
        {
            // Each current item is paired with the first collection item it equals. ToArray fixes
            // these pairs against the original contents before anything is removed or added.
            var modItemsRaw = currentItems
                .Select(currentValue => new
                {
                    newValue = currentValue,
                    oldValue = collection.FirstOrDefault(colItem => equals(colItem, currentValue))
                })
                .Where(x => x.oldValue != null)
                .ToArray();

            // Except yields distinct items by default equality, so an unmatched item that appears
            // twice in currentItems is added only once.
            TNewItem[] itemsToAdd = currentItems
                .Except(modItemsRaw.Select(x => x.newValue))
                .ToArray();

            // This is materialised before the removals, since removing from the collection while
            // this query still enumerates it would throw.
            TColItem[] itemsToRemove = collection.Except(modItemsRaw.Select(x => x.oldValue))
                .ToArray();

            foreach (TColItem item in itemsToRemove)
                collection.Remove(item);

            var resultAdded = new List<TColItem>();

            foreach (var val in itemsToAdd)
            {
                TColItem newItem = generator(val);
                resultAdded.Add(newItem);

                // The refresher runs only when the generator built a separate object; an identity
                // generator returns the same item, which has nothing to copy.
                if (!ReferenceEquals(newItem, val))
                    refresher(newItem, val);

                collection.Add(newItem);
            }

            // If two current items equal the same old item, that item is refreshed twice, ends
            // with the later item's data and appears twice in ModifiedItems.
            foreach (var val in modItemsRaw)
                refresher(val.oldValue, val.newValue);

            // Example: with collection [A1, B1] and current items [B2, C2], where B1 equals B2, A1
            // is removed, C2 is generated and added, and B1 is refreshed from B2. The result is
            // Added [generated C2], Deleted [A1], Modified [B1].
            return new ListChangeResult<TColItem>
            {
                AddedItems = resultAdded.ToArray(),
                DeletedItems = itemsToRemove,
                ModifiedItems = modItemsRaw.Select(x => x.oldValue).ToArray()
            };
        }
    }
}
