/*
 * Keeps a source view's rows sorted by one or more key components, storing each row together with
 * its computed key array in a log that is ordered by those keys. A full rebuild copies every
 * source row into the log and sorts it once. Incremental updates run in two passes: changed,
 * replaced and removed rows already in the log are handled first, and the rows left in the change
 * set that are not removals are then sorted and merged in. Lookups by item or by position
 * binary-search or index this same log.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.Comparers;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Optimization.LogicalOperators;

internal sealed class SortedView<T> : UnaryView<T, T>, IOrderByOperator, IUnaryOperator, IOperator, IOperatorFactory
{
    /// <summary>
    /// Converts the key components to an array before Initialize runs, because Initialize builds
    /// the comparers from that array.
    /// </summary>
    public SortedView(UnaryViewArguments<T> a, IEnumerable<IOrderedKeyComponent<T>> b)
        : base(a.WithDestroyOrder())
    {
        keySelectors = b.ToArray();
        Initialize();
    }

    public SortedView(UnaryViewArguments<T> a, IOrderedKeyComponent<T> b)
        : base(a.WithDestroyOrder())
    {
        keySelectors = new IOrderedKeyComponent<T>[] {b};
        Initialize();
    }

    /// <summary>
    /// Builds a lexicographic comparer over the key arrays, with each component's comparer reversed
    /// when that component sorts descending. It then projects that comparer onto SortEntry.Keys and
    /// creates the log, which is given the row selector, the OnChanged callback and the source
    /// count.
    /// </summary>
    void Initialize()
    {
        comparer = new KeyArrayComparer(keySelectors.Select(ks =>
        {
            // Apply the key comparer
            IComparer<object> r = ks.OrderComparer;

            // Take into account sorting order
            if (!ks.IsAscending) r = r.Reverse();
            return r;
        }).ToArray());

        compareKeys = comparer.Project<SortEntry, object[]>(e => e.Keys);

        log = new RowChangeSinkBase<SortEntry, T>(
            e => e.Row, OnChanged, Source.View.Count);
    }

    internal readonly IOrderedKeyComponent<T>[] keySelectors;
    IComparer<object[]> comparer;
    IComparer<SortEntry> compareKeys;
    RowChangeSinkBase<SortEntry, T> log;
    IList<IKeyComponent> exposureKeys;

    /// <summary>
    /// Copies only the key components; the log and comparers are rebuilt by Initialize in the new
    /// instance.
    /// </summary>
    protected override UnaryView<T, T> Clone(UnaryViewArguments<T> a)
    {
        return new SortedView<T>(a, keySelectors);
    }

    /// <summary>
    /// Creates the appropriate view wrapper instance to be returned to the user.
    /// </summary>
    public override View<T> CreateWrapper()
    {
        return new OrderedView<T>(this);
    }

    internal new OrderedView<T> Wrapper
    {
        get
        {
            // The double cast goes through object because base.Wrapper is typed for the base
            // class.
            return (OrderedView<T>)(object)base.Wrapper;
        }
    }

    public override ViewOrder Order { get { return ViewOrder.NotPreserved; } }

    /// <summary>
    /// Dropping the ordering hands back the unsorted source view, cloned only when its
    /// update-target flag differs from this view's.
    /// </summary>
    internal override ViewImpl<T> DestroyOrder()
    {
        var v = Source.View;
        if (v.IsUpdateTarget != IsUpdateTarget)
            v = v.Clone(IsUpdateTarget);
        return v;
    }

    public override OperatorType OpType
    {
        get { return OperatorType.Ordering; }
    }


    public override ViewOrder OrderForNewOperators
    {
        get { return ViewOrder.Preserved; }
    }

    public override ViewType Type
    {
        get { return ViewType.List; }
    }

    internal override bool ProducesNewRows { get { return false; } }

    protected override bool HasRowsOfCore(ViewImpl<T> a)
    {
        return Source.View.HasRowsOf(a);
    }

    [System.Diagnostics.Conditional("DEBUG")]
    void AssertSane()
    {
        ValidateKeyOrderingAndCount();
    }

    /// <summary>
    /// Detached rows are skipped. Every other entry must hold keys that still match its item and
    /// must not compare greater than the previous checked entry.
    /// </summary>
    void ValidateKeyOrderingAndCount()
    {
        if (log.Count < 0 || log.Count > log.Count)
            Ensure.Fail("Invalid count");

        if (log.Count == 0) return;

        var prev = log[0];

        for (int i = 0; i < log.Count; ++i)
        {
            var a = log[i];
            
            if (i >= log.Count)
            {
                // This is a default value at the end of the log
                if (!object.Equals(a.Row, null)) Ensure.Fail("Default value expected");
            }
            else
            {
                if (a.Row == null) Ensure.Fail("Row expected");
                else if (a.Row.IsDetached)
                {
                    // this is a removed item in the log that we will skip
                    continue;
                }
                // check keys
                for (int j = 0; j < keySelectors.Length; ++j)
                    if (!keySelectors[j].MatchesKey(a.Row.Item, a.Keys[j])) Ensure.Fail("Invalid keys");

                if (compareKeys.Compare(prev, a) > 0)
                    Ensure.Fail("Invalid order");

                prev = a;
            }
        }
    }

    SortEntry CreateRow(ViewRow<T> a)
    {
        return new SortEntry { Row = a, Keys = CreateKeys(a.Item) };
    }

    object[] CreateKeys(T a)
    {
        var r = new object[keySelectors.Length];
        SetKeys(a, r);
        return r;
    }

    void SetKeys(T a, object[] r)
    {
        for (int i = 0; i < keySelectors.Length; ++i)
            r[i] = keySelectors[i].GetKey(a);
    }

    /// <summary>
    /// The pass order matters. HandleChangedItems removes rows that stay in place from the change
    /// set, so the later HandleAddedItems pass inserts only true additions and rows that must move.
    /// </summary>
    protected override void ProcessLog(SourceChanges<T> a)
    {
        Trace.WriteLineIf(traceEnabled, "------------------- MAINTAIN LOG----------------------");
        var s = (a as SourceChanges<T>.UnorderedSourceChanges).rowStates;


        Trace.WriteLineIf(traceEnabled, "Start adding items");
        HandleChangedItems(s);

        Trace.WriteLineIf(traceEnabled, "removed");
        HandleAddedItems(s);

        Trace.WriteLineIf(traceEnabled, "added");

        Trace.WriteLineIf(traceEnabled, "Log is processed-------------------------");
    }

    /// <summary>
    /// Collects every change that is not a Remove, including moved Modify or Replace rows still
    /// left in the set, and merges them into the log in sorted order.
    /// </summary>
    void HandleAddedItems(RowChangeLog<T> changes)
    {
        var added = new SortEntry[changes.Count];

        int numAdded = 0;

        foreach (var i in changes)
        {
            var r = i.Key;
            if (i.Value.ChangeType != RowChangeType.Remove)
                added[numAdded++] = CreateRow(r);
        }
        if (numAdded == 0) return;

        // Sorting the new entries first lets one left-to-right walk over the log place all of
        // them.
        Array.Sort(added, 0, numAdded, compareKeys);

        // This tries to be smart in a single pass.
        // i = index in added
        // j = insertion position in log
        // k = number of added items to be merged at j
        // l = first of those items in added

        log.EnsureCapacity(log.Count + numAdded);

        // A single entry is placed with a binary search from the start of the log.
        if (numAdded == 1)
        {
            // speed optimization... not theoretically necessary
            InsertRow(added[0], 0);
        }
        else
        {
            int j = 0;
            int l = 0;
            int k = 0;

            if (log.Count == 0)
            { // log is empty, so we just copy the array
                // With an empty log the whole sorted batch becomes one run inserted at position 0.
                k = numAdded;
            }
            else
            {

                // Consecutive added entries that compare at or below log[j] form a run inserted
                // together before j. Example: log keys [10,20,30] and added [5,7,25]. The 5 and 7
                // make a run with k=2 that is merged at 0, giving [5,7,10,20,30]. Then 25 starts a
                // new run with l=2, and the search finds slot 4, giving [5,7,10,20,25,30].
                for (int i = 0; i < numAdded; ++i)
                {
                    var r = added[i];
                    if (compareKeys.Compare(r, log[j]) <= 0) k++;
                    else
                    {
                        MergeLogAndAdded(added, j, k, l);

                        l = i;
                        k = 1;
                        // The search starts at j because the added entries are sorted, so no later
                        // entry belongs before earlier runs.
                        j = Algorithms.FindInsertPosition<SortEntry>(log.items, j, log.Count - j, compareKeys, r);
                        // Once the slot is past the end of the log, every remaining added entry is
                        // larger than the whole log and is appended as one run.
                        if (j >= log.Count)
                        {
                            k = numAdded - i;
                            MergeLogAndAdded(added, j, k, l);
                            return;
                        }
                    }
                }
            }

            MergeLogAndAdded(added, j, k, l);
        }
    }

    /// <summary>
    /// Shifts the log tail right by k, copies k entries from added starting at l into slot j, and
    /// raises an Add notification for each new position. The log must already have room for k more
    /// items, which the caller's EnsureCapacity call provides.
    /// </summary>
    void MergeLogAndAdded(SortEntry[] added, int j, int k, int l)
    {
        if (k == 0) return;
        Array.Copy(log.items, j, log.items, j + k, log.Count - j);
        Array.Copy(added, l, log.items, j, k);
        log.count += k;
        for (int i = 0; i < k; ++i)
            OnChanged(added[l + i].Row, RowChangeType.Add, j + i);
    }
    /// <summary>
    /// Checks each log entry against the change set. Rows whose new keys keep them in sorted order
    /// are updated in place and taken out of the set. Rows that must move, and removed rows, go
    /// through log.DispatchWithContext.
    /// </summary>
    void HandleChangedItems(RowChangeLog<T> changes)
    {
        // loop from the end so that we can remove from log without changing indices of yet to come items
        
        for (int i = log.Count - 1; i >= 0; --i)
        {
            var e = log[i];

            // try to find a change for the item 
            RowChangeLog<T>.PendingRowState k;
            T newItem = default(T);
            bool modify = false;
            if (changes.TryGetValue(e.Row, out k))
            {
                modify = true;
                switch (k.ChangeType)
                {
                    case RowChangeType.Add:
                        modify = false; // skip this item, it was already added
                        break;
                    case RowChangeType.Modify:
                    case RowChangeType.Replace:
                        if (k.ChangeType == RowChangeType.Replace) newItem = k.TypedInfo;
                        // The notification is raised at the row's current index i before deciding
                        // whether it moves.
                        OnChanged(new RowChange<T>(log[i].Row, k.ChangeType, i, k.info));
                        // A detached row is left where it is and its keys are not recomputed.
                        bool keepInPlace = e.Row.IsDetached;
                        if (!keepInPlace)
                        {
                            var adjKeys = new object[e.Keys.Length];
                            SetKeys(e.Row.Item, adjKeys);
                            // Keys are compared element by element with default object equality.
                            if (e.Keys.SequenceEqual(adjKeys))
                            {
                                // the new value has the same keys, so the row stays where it is
                                keepInPlace = true;
                            }
                            else if ((i == 0 || comparer.Compare(adjKeys, log[i - 1].Keys) >= 0)
                                && (i == log.Count - 1 || comparer.Compare(adjKeys, log[i + 1].Keys) <= 0))
                            {
                                // the new keys still fit between the neighbours, so just update them
                                keepInPlace = true;
                                log.items[i].Keys = adjKeys;
                            }
                        }
                        if (keepInPlace)
                        {
                            // Removing the row from the change set keeps HandleAddedItems from
                            // inserting it a second time.
                            changes.Remove(e.Row);
                            modify = false;
                        }
                        else if (k.ChangeType == RowChangeType.Modify)
                        {
                            // we don't know where this item should go, so it is removed and added back in
                            newItem = e.Row.Item;
                        }
                        break;
                    case RowChangeType.Remove:
                        // A removal that carries a pending modification first reports that
                        // modification at index i.
                        if (k.modification != null)
                            OnChanged(new RowChange<T>(e.Row,
                                k.modification.isModify ? RowChangeType.Modify : RowChangeType.Replace,
                                                       i, k.modification.payload));

                        newItem = k.TypedInfo;
                        break;
                }
            }
            if (modify) log.DispatchWithContext(i, newItem);
        }
    }

    /// <summary>
    /// Clears the log without notifications, loads every source row with its keys, and sorts the
    /// whole array once.
    /// </summary>
    protected override void RebuildCore()
    {
        log.ClearWithNotify(false);
        log.EnsureCapacity(Source.View.Count);

        // Store the items in an array.
        foreach (var a in Source.View)
            log.AddItem(CreateRow(a), false);

        // Sort the array
        Array.Sort(log.items, 0, log.count, compareKeys);
    }

    void InsertRow(SortEntry a, int begin)
    {
        int i = Algorithms.FindInsertPosition<SortEntry>(log.items, begin, log.Count - begin, compareKeys, a);
        log.Insert(i, a);
    }


    /// <summary>
    /// Checks the cached last-accessed index first. Otherwise it binary-searches the key array, and
    /// on an equal key FindAdjacentMatch scans the run of equal keys for an entry that satisfies
    /// the predicate. It returns -1 when the log is empty or no entry matches.
    /// </summary>
    int Find(object[] k, Predicate<SortEntry> m)
    {
        // If it is the same as last time.
        if (log.lastAccessedIndex >= 0 && log.lastAccessedIndex < log.Count && m(log[log.lastAccessedIndex])) return log.lastAccessedIndex;
        if (log.Count == 0) return -1;

        int a = 0;
        int b = log.Count - 1;

        do
        {
            // Get the middle index.
            int c = a + ((b - a) >> 1);

            // Sort of values.
            int d = comparer.Compare(k, log[c].Keys);
            if (d == 0) return FindAdjacentMatch(k, c, m);
            if (d > 0) a = c + 1; else b = c - 1;
        } while (a <= b);
        return -1;
    }

    /// <summary>
    /// Several rows can share a key, so the scan moves forward from c and then backward from c-1
    /// while keys stay equal. Example: keys [1,2,2,2,3] with a hit at index 2 tests indexes 2, 3
    /// and then 1. A match is stored as lastAccessedIndex.
    /// </summary>
    int FindAdjacentMatch(object[] k, int c, Predicate<SortEntry> a)
    {
        int j = c;
        do
        {
            if (a(log[c])) return log.lastAccessedIndex = c;
            ++c;
        } while (c < log.Count && comparer.Compare(k, log[c].Keys) == 0);

        for (c = j - 1; c >= 0 && comparer.Compare(k, log[c].Keys) == 0; --c)
            if (a(log[c])) return log.lastAccessedIndex = c;
        return -1;
    }

    protected override IEnumerator<ViewRow<T>> GetEnumeratorCore()
    {
        using (var e = log.GetListEnumerator())
        {
            while (e.MoveNext())
                yield return e.Current.Row;
        }
    }

    protected override int GetCount()
    {
        return log.Count;
    }

    /// <summary>
    /// Builds the equivalent LINQ query, OrderBy on the first component followed by ThenBy on the
    /// rest. This needs at least one key component.
    /// </summary>
    protected override IEnumerable<T> CreateQuery()
    {
        var q = keySelectors[0].OrderBy(Source.View.AsItems());
        for (int i = 1; i < keySelectors.Length; ++i) q = keySelectors[i].ThenBy(q);
        return q;
    }

    /// <summary>
    /// Runs the log checks even outside DEBUG builds, plus a full ascending-order check with
    /// compareKeys.
    /// </summary>
    internal override void ValidateAnyway(bool a)
    {
        base.ValidateAnyway(a);
        ValidateKeyOrderingAndCount();

        if (!Sequence.IsAscending<SortEntry>(log, compareKeys))
            Ensure.Fail("Invalid item order");
    }

    public override bool SupportsItemOrdinals
    {
        get { return true; }
    }

    /// <summary>
    /// Computes the item's keys to binary-search the log, then picks the row whose item equals a
    /// under the default equality comparer.
    /// </summary>
    public override int IndexOf(T a)
    {
        var k = CreateKeys(a);
        return Find(k, e => EqualityComparer<T>.Default.Equals(a, e.Row.Item));
    }

    public override ViewRow<T> this[int ordinal]
    {
        get
        {
            return log[ordinal].Row;
        }
    }

    IList<IKeyComponent> IOrderByOperator.Keys
    {
        get
        {
            // The adapter over keySelectors is created on first use and then reused.
            if (exposureKeys == null)
                exposureKeys = new ListAdapter<IKeyComponent>((System.Collections.IList)keySelectors);
            return exposureKeys;
        }
    }

    protected override List<KeyValuePair<int?, LambdaExpression>> GetUsedExpressions()
    {
        var rr = base.GetUsedExpressions();
        // Each key selector expression is recorded with the index 0.
        foreach (var i in keySelectors) rr.Add(0, i.KeySelector);
        return rr;
    }

    /// <summary>
    /// Stores the value of all the keys for an item, as well as the item itself.
    /// </summary>
    struct SortEntry
    {
        public ViewRow<T> Row;
        public override string ToString()
        {
            return Convert.ToString(Row); 
        }
        public object[] Keys;
    }
    /// <summary>
    /// Compares key arrays component by component, and the first non-zero result decides. Example:
    /// [1,"b"] versus [1,"a"] ties on the first key, so the second key decides. Both arrays need at
    /// least as many elements as there are comparers.
    /// </summary>
    class KeyArrayComparer : IComparer<object[]>
    {
        readonly IComparer<object>[] comparers;

        public KeyArrayComparer(IComparer<object>[] comparers)
        {
            this.comparers = comparers;
        }

        public int Compare(object[] a, object[] b)
        {
            for (int i = 0; i < comparers.Length; ++i)
            {
                int r = comparers[i].Compare(a[i], b[i]);
                if (r != 0) return r;
            }
            return 0;
        }
    }

    static readonly bool traceEnabled = Trace.IsEnabledFor(typeof(SortedView<>));
}
