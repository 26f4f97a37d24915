/*
 * Translates LiveLinq source-change events into the two standard list notifications, and rebuilds
 * collection-change events with each item mapped through a selector. Add, Modify, Remove and Reset
 * map to a single event at e.Ordinal, and any other change kind throws
 * ArgumentOutOfRangeException. For Modify, ToNotifyCollectionChangedEventArgs returns null, so its
 * callers must handle that case or use ToCollectionChangedEventArgs, which reports a Replace
 * instead.
 */
using System.Linq;

internal static class ListChangedAdapter {
    internal static System.ComponentModel.ListChangedEventArgs ToListChangedEventArgs<T>(this C1.LiveLinq.SourceChangeEventArgs<T> e) {
        switch (e.ChangeType) {
        case C1.LiveLinq.SourceChangeType.Add:
            return new System.ComponentModel.ListChangedEventArgs(System.ComponentModel.ListChangedType.ItemAdded, e.Ordinal);
        case C1.LiveLinq.SourceChangeType.Modify:
            return new System.ComponentModel.ListChangedEventArgs(System.ComponentModel.ListChangedType.ItemChanged, e.Ordinal);
        case C1.LiveLinq.SourceChangeType.Remove:
            return new System.ComponentModel.ListChangedEventArgs(System.ComponentModel.ListChangedType.ItemDeleted, e.Ordinal);
        case C1.LiveLinq.SourceChangeType.Reset:
            // Reset carries no position, so -1 is passed as the index.
            return new System.ComponentModel.ListChangedEventArgs(System.ComponentModel.ListChangedType.Reset, -1);
        default:
            throw new System.ArgumentOutOfRangeException();
        }
    }

    internal static System.Collections.Specialized.NotifyCollectionChangedEventArgs ToNotifyCollectionChangedEventArgs<T>(this C1.LiveLinq.SourceChangeEventArgs<T> e) {
        switch (e.ChangeType) {
        case C1.LiveLinq.SourceChangeType.Add:
            // Add and Remove wrap the single item, with its ordinal as the starting index.
            return new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, e.Item, e.Ordinal);
        case C1.LiveLinq.SourceChangeType.Modify:
            // System.Collections.Specialized.NotifyCollectionChangedAction.Replace is not raised.
            return null;
        case C1.LiveLinq.SourceChangeType.Remove:
            return new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, e.Item, e.Ordinal);
        case C1.LiveLinq.SourceChangeType.Reset:
            return new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset);
        default:
            throw new System.ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Like ToNotifyCollectionChangedEventArgs, but never null: a Modify is reported as the item
    /// replacing itself at e.Ordinal.
    /// </summary>
    internal static System.Collections.Specialized.NotifyCollectionChangedEventArgs ToCollectionChangedEventArgs<T>(C1.LiveLinq.SourceChangeEventArgs<T> e) {
        if (e.ChangeType == C1.LiveLinq.SourceChangeType.Modify)
            return new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Replace, e.Item, e.Item, e.Ordinal);
        return ToNotifyCollectionChangedEventArgs(e);
    }

    /// <summary>
    /// Returns a new event with the same action and indexes, whose item lists are mapped through
    /// itemSelector. Reset carries no items, so it returns e itself.
    /// </summary>
    internal static System.Collections.Specialized.NotifyCollectionChangedEventArgs SelectItems(
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e,
        System.Func<object, object> itemSelector)
    {
        System.Func<System.Collections.IList, System.Collections.Generic.IEnumerable<object>> toItems = (System.Collections.IList rows) =>
            rows.Cast<object>().Select(itemSelector);
        // The mapped lists are built with ToList, so the selector runs once per item when the
        // event is created, not each time a handler enumerates the list.
        System.Func<System.Collections.IList, System.Collections.IList> toList = (System.Collections.IList rows) => toItems(rows).ToList();
        switch (e.Action)
        {
            case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                return new System.Collections.Specialized.NotifyCollectionChangedEventArgs(e.Action, toList(e.NewItems), e.NewStartingIndex);

            case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                // For Move, the constructor takes the new index before the old one.
                return new System.Collections.Specialized.NotifyCollectionChangedEventArgs(e.Action, toList(e.NewItems), e.NewStartingIndex, e.OldStartingIndex);

            case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                return new System.Collections.Specialized.NotifyCollectionChangedEventArgs(e.Action, toList(e.OldItems), e.OldStartingIndex);

            case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                // Replace takes the new items first, then the old items, at the new starting
                // index.
                return new System.Collections.Specialized.NotifyCollectionChangedEventArgs(e.Action, toList(e.NewItems), toList(e.OldItems), e.NewStartingIndex);

            default:
                return e;
        }
    }
}
