/*
 * Static helpers that turn collection changes into the notifications that WPF binding and
 * list-binding consumers expect. They also copy a Binding and keep a collection view's current
 * item across a change. Property notifications cover the indexer and Count, chosen by the kind of
 * change. A single NotifyCollectionChangedEventArgs is split into one ListChanged event per
 * affected item. PreserveCurrentItem captures currency before some work and restores it when the
 * returned object is disposed.
 */
namespace C1.LiveLinq
{

    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Data;
    using C1.LiveLinq.Utils;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class BindingHelper
    {
        /// <summary>
        /// Shared event-args instances are reused on every raise. "Item[]" is the name binding uses
        /// for the indexer, so raising it tells listeners that item values may have changed.
        /// </summary>
        private static readonly PropertyChangedEventArgs itemsChanged = new PropertyChangedEventArgs("Item[]");
        private static readonly PropertyChangedEventArgs countChanged = new PropertyChangedEventArgs("Count");

        public static void RaiseNotifyPropertyChanged(PropertyChangedEventHandler handler, object sender, SourceChangeType changeType)
        {
            if (handler == null)
            {
                return;
            }
            handler(sender, itemsChanged);
            // A Modify keeps the item count, so Count is raised for every other change type.
            if (changeType != SourceChangeType.Modify)
            {
                handler(sender, countChanged);
            }
        }

        public static void RaiseNotifyPropertyChanged<T>(PropertyChangedEventHandler handler, object sender, SourceChangeEventArgs<T> e)
        {
            RaiseNotifyPropertyChanged(handler, sender, e.ChangeType);
        }

        public static void RaiseListChanged(ListChangedEventHandler handler, object sender, NotifyCollectionChangedEventArgs e)
        {
            if (handler == null)
            {
                return;
            }
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Replace:
                    {
                        // Each new item gets its own event at consecutive indexes: three items
                        // added at index 5 raise ItemAdded for 5, 6 and 7. A Replace is reported
                        // as ItemChanged at the same indexes.
                        int index = e.NewStartingIndex;
                        ListChangedType changeType = e.Action == NotifyCollectionChangedAction.Add
                            ? ListChangedType.ItemAdded
                            : ListChangedType.ItemChanged;
                        foreach (object item in e.NewItems)
                        {
                            handler(sender, new ListChangedEventArgs(changeType, index++));
                        }
                        break;
                    }
                case NotifyCollectionChangedAction.Remove:
                    {
                        // Every removed item is reported at OldStartingIndex rather than at
                        // increasing indexes, because after each deletion the next removed item
                        // sits in that slot: removing two items at 3 raises ItemDeleted(3) twice.
                        foreach (object item in e.OldItems)
                        {
                            handler(sender, new ListChangedEventArgs(ListChangedType.ItemDeleted, e.OldStartingIndex));
                        }
                        break;
                    }
                case NotifyCollectionChangedAction.Move:
                    {
                        int newIndex = e.NewStartingIndex;
                        int oldIndex = e.OldStartingIndex;
                        // Moved items are reported in pairs of new and old index: moving two items
                        // from 1 to 4 raises ItemMoved(4, 1) and then ItemMoved(5, 2).
                        foreach (object item in e.NewItems)
                        {
                            handler(sender, new ListChangedEventArgs(ListChangedType.ItemMoved, newIndex++, oldIndex++));
                        }
                        break;
                    }
                // Reset, and any action not handled above, becomes a single Reset event with index
                // -1.
                default:
                    handler(sender, new ListChangedEventArgs(ListChangedType.Reset, -1));
                    break;
            }
        }

        /// <summary>
        /// Wraps each descriptor as an ItemPropertyInfo that carries its name, its type and the
        /// descriptor itself, keeping the collection's order, and returns them as a read-only list.
        /// </summary>
        public static ReadOnlyCollection<ItemPropertyInfo> ToItemPropertyInfos(PropertyDescriptorCollection propertyDescriptors)
        {
            return propertyDescriptors
                .Cast<PropertyDescriptor>()
                .Select(p => new ItemPropertyInfo(p.Name, p.PropertyType, p))
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// A binding without a Path gets a path-less clone. A null ConverterCulture becomes the
        /// culture that is current when the clone is made. Properties not copied here, such as
        /// RelativeSource or ElementName, keep their defaults on the clone.
        /// </summary>
        internal static Binding CloneBinding(Binding binding)
        {
            Binding clone;
            if (binding.Path == null)
            {
                clone = new Binding();
            }
            else
            {
                clone = new Binding(binding.Path.Path);
            }
            clone.Mode = binding.Mode;
            clone.Converter = binding.Converter;
            clone.ConverterCulture = binding.ConverterCulture ?? CultureInfo.CurrentCulture;
            clone.ConverterParameter = binding.ConverterParameter;
            clone.NotifyOnValidationError = binding.NotifyOnValidationError;
            if (binding.Source != null)
            {
                clone.Source = binding.Source;
            }
            clone.ValidatesOnExceptions = binding.ValidatesOnExceptions;
            clone.ValidatesOnDataErrors = binding.ValidatesOnDataErrors;
            clone.UpdateSourceTrigger = binding.UpdateSourceTrigger;
            return clone;
        }

        /// <summary>
        /// When the returned object is disposed, the view moves back to the item that was current
        /// at call time. If that item was null or can no longer be found, it moves back to the old
        /// position instead. When the view has no current item, disposing does nothing.
        /// </summary>
        public static IDisposable PreserveCurrentItem(this ICollectionView view)
        {
            if (view.IsCurrentAfterLast || view.IsCurrentBeforeFirst)
            {
                return Disposable.Empty;
            }
            object item = view.CurrentItem;
            int pos = view.CurrentPosition;
            return Disposable.Create(() =>
            {
                if (item == null || !view.MoveCurrentTo(item))
                {
                    view.MoveCurrentToPosition(pos);
                }
            });
        }
    }
}
