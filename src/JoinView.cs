/*
 * Maintains an incrementally updated equi-join of two live row sources. Two mirrored side indexes,
 * one per argument, map each of their own rows to its current key and to the result rows formed
 * with partner rows of equal key. Every result row is registered on both sides, so the view can
 * enumerate one side and count the other. Change logs are applied one side at a time: added rows
 * and rows whose key changed are matched against the other side's key index, their old result rows
 * are reused as replacements where possible, and any left over are removed. Result rows added
 * through the view are pinned and parked in a pending table, keyed by their source row, until a
 * real join row takes them over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using Ensure = C1.Ensure;
using EMCommon = C1.EMCommon;

internal sealed class JoinView<TSource, TInner, TKey, TResult> : JoinView2<TSource, TInner, TKey, TResult>
{
    /// <summary>
    /// Reports the view as a set, so consumers should not rely on the order of result rows.
    /// </summary>
    public override ViewType Type
    {
        get { return ViewType.Set; }
    }

    /// <summary>
    /// Read once per closed generic type; when false, every Trace.WriteLineIf call below writes
    /// nothing.
    /// </summary>
    private static readonly bool tracingEnabled = Trace.IsEnabledFor(typeof(JoinView<,,,>));

    /// <summary>
    /// Index over the first argument's rows, seen from the first argument's point of view.
    /// </summary>
    private JoinSideBase leftSide;
    /// <summary>
    /// Index over the second argument's rows; it is typed with the generic arguments swapped, so
    /// its own rows are TInner and its partners are TSource.
    /// </summary>
    private JoinView<TInner, TSource, TKey, TResult>.JoinSideBase rightSide;
    /// <summary>
    /// Result rows that are pinned but have no live join yet, grouped by their source row; they
    /// count toward GetCount and are enumerated after the joined rows.
    /// </summary>
    private Dictionary<ViewRow, List<ViewRow<TResult>>> pendingRows = new Dictionary<ViewRow, List<ViewRow<TResult>>>();

    public JoinView(JoinSpec<TSource, TInner, TKey> spec, BinaryTransformation<TSource, TInner, TResult> transformation)
        : base(spec, transformation)
    {
    }

    /// <summary>
    /// Both sides must exist before either is connected, because each keeps a reference to the
    /// other for cross-registration; the base initialization runs last, once the indexes are wired.
    /// </summary>
    protected override void Initialize()
    {
        this.leftSide = new LeftJoinSide(this);
        this.rightSide = new RightJoinSide(this);
        this.leftSide.Connect(base.FirstArgument, base.SecondArgument, this.rightSide);
        this.rightSide.Connect(base.SecondArgument, base.FirstArgument, this.leftSide);
        base.Initialize();
    }

    /// <summary>
    /// Builds a view with the new spec and a detached copy of the current transform, so the clone
    /// does not share transform state with this view.
    /// </summary>
    protected override BinaryViewImpl<TSource, TInner, TResult> Clone(JoinSpec<TSource, TInner, TKey> spec)
    {
        return new JoinView<TSource, TInner, TKey, TResult>(spec, this.Transform.CloneDetached());
    }

    /// <summary>
    /// Keeps a copy of this view's side setting but projects through the new transformation into
    /// TResult2.
    /// </summary>
    protected override BinaryViewImpl<TSource, TInner, TResult2> Clone<TResult2>(BinaryTransformation<TSource, TInner, TResult2> transformation)
    {
        return new JoinView<TSource, TInner, TKey, TResult2>(base.Side.Copy(), transformation);
    }

    /// <summary>
    /// The first log is routed and then applied through the left side; after that the second log
    /// goes through the right side. A null log means that argument has no pending changes.
    /// </summary>
    protected override void ApplyChanges(RowChangeLog<TSource> first, RowChangeLog<TInner> second)
    {
        Trace.WriteLineIf(tracingEnabled, "Start processing logs");
        if (first != null)
        {
            this.RouteChanges(first, false);
            // The first log is materialized before it is walked, while the second is enumerated
            // directly.
            this.leftSide.Apply(first, true);
        }

        if (second != null)
        {
            this.RouteChanges(second, true);
            this.rightSide.Apply(second, false);
        }

        Trace.WriteLineIf(tracingEnabled, "Finished processing logs");
    }

    /// <summary>
    /// Forwards Modify and Replace changes of a source row to every pending result row parked under
    /// it, so rows added through the view follow edits to their primary row.
    /// </summary>
    private void RouteChanges<TRow>(RowChangeLog<TRow> changes, bool second)
    {
        // Proceeds only when there are parked rows and the log belongs to the argument that Side
        // names. For example, with Side == Third only the second log passes, and with Side ==
        // Second only the first log passes.
        if (this.pendingRows.Count == 0 || second != (((BinaryViewImpl<TSource, TInner, TResult>)this).Side == OptionKind.Third))
        {
            return;
        }

        // Third stands for the second argument and Second for the first; the check below repeats
        // the match for each row.
        OptionKind side = second ? OptionKind.Third : OptionKind.Second;
        foreach (KeyValuePair<ViewRow<TRow>, RowChangeLog<TRow>.PendingRowState> pair in changes)
        {
            RowChangeType type = pair.Value.ChangeType;
            if (type == RowChangeType.Modify || type == RowChangeType.Replace)
            {
                List<ViewRow<TResult>> rows;
                if (((BinaryViewImpl<TSource, TInner, TResult>)this).Side == side && this.pendingRows.TryGetValue(pair.Key, out rows))
                {
                    foreach (ViewRow<TResult> row in rows)
                    {
                        // Index -1 and the modify flag are passed to the routing helper, together
                        // with the flag that says which argument the change came from.
                        LiveViewExtensions.RouteRowChange(this.Transform, row, -1, type == RowChangeType.Modify, second);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Takes a result row off its source row's parked list and drops the list once it is empty, so
    /// pendingRows never holds empty lists. It returns false when the row has no source row or is
    /// not parked.
    /// </summary>
    internal bool TryRemoveMatch(ViewRow<TResult> row)
    {
        ViewRow sourceRow = row.GetSourceRow();
        List<ViewRow<TResult>> rows;
        if (sourceRow != null && this.pendingRows.TryGetValue(sourceRow, out rows) && rows.Remove(row))
        {
            if (rows.Count == 0)
            {
                this.pendingRows.Remove(sourceRow);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Rows without a source row are ignored, so they never become pending.
    /// </summary>
    private void AddPendingRow(ViewRow<TResult> row)
    {
        ViewRow sourceRow = row.GetSourceRow();
        if (sourceRow == null)
        {
            return;
        }

        List<ViewRow<TResult>> rows;
        if (!this.pendingRows.TryGetValue(sourceRow, out rows))
        {
            // Creates the list the first time a source row gets a parked row; later rows for the
            // same source are appended.
            this.pendingRows[sourceRow] = rows = new List<ViewRow<TResult>>();
        }

        rows.Add(row);
    }

    /// <summary>
    /// Returns the oldest parked row for the source row, or null when none is parked.
    /// </summary>
    private ViewRow<TResult> FindPendingRow(ViewRow sourceRow)
    {
        List<ViewRow<TResult>> rows;
        if (sourceRow != null && this.pendingRows.TryGetValue(sourceRow, out rows))
        {
            return rows.FirstOrDefault();
        }

        return null;
    }

    /// <summary>
    /// Rewrites result-row notifications so that pinned rows survive being dropped and picked up
    /// again by the join. A removed pinned row is parked and not reported, and a row that comes
    /// back is reported as a change instead of an add.
    /// </summary>
    internal override void OnChanged(RowChange<TResult> change)
    {
        JoinRow row = (JoinRow)change.Row;
        switch (change.Type)
        {
            case RowChangeType.Remove:
                if (row.IsPinned)
                {
                    // The Remove notification is swallowed here; the row stays visible through the
                    // pending table.
                    this.AddPendingRow(row);
                    return;
                }
                break;
            case RowChangeType.Add:
                // An Add for a row that was parked means CreateJoinRow2 reused it. Its earlier
                // item is held in JoinedItem.
                if (this.TryRemoveMatch(row))
                {
                    // An unchanged item is reported as Modify; a different one is reported as
                    // Replace, carrying the old item so listeners can compare.
                    if (Equals(row.JoinedItem, row.Item))
                    {
                        change = new RowChange<TResult>(change.Row, RowChangeType.Modify, -1, null);
                    }
                    else
                    {
                        change = new RowChange<TResult>(change.Row, RowChangeType.Replace, -1, row.JoinedItem);
                    }
                }
                break;
            case RowChangeType.Reset:
                // After a reset no parked row is kept, which matches RebuildCore clearing the
                // table.
                this.pendingRows.Clear();
                break;
        }

        base.OnChanged(change);
    }

    /// <summary>
    /// When Side is Second or Third, a new join for a source row reuses that row's oldest parked
    /// result row instead of allocating one. The reused row keeps its identity, and OnChanged later
    /// turns its Add into Modify or Replace.
    /// </summary>
    protected override JoinRow CreateJoinRow2(ViewRow<TSource> first, ViewRow<TInner> second, TKey key, TResult item)
    {
        OptionKind side = ((BinaryViewImpl<TSource, TInner, TResult>)this).Side;
        if (side != OptionKind.First)
        {
            // Side == Second takes the first argument's row as the source; any other value here
            // (Third) takes the second argument's row.
            ViewRow sourceRow = side != OptionKind.Second ? (ViewRow)second : first;
            JoinRow row = (JoinRow)this.FindPendingRow(sourceRow);
            if (row != null)
            {
                row.First = first;
                row.Second = second;
                // The previous item is stored before it is overwritten, so OnChanged can compare
                // the old and new values.
                row.JoinedItem = row.Item;
                row.Item = item;
                return row;
            }
        }

        return base.CreateJoinRow2(first, second, key, item);
    }

    /// <summary>
    /// Adds a new primary row to the argument chosen by Side and pairs it with a placeholder row
    /// from the other argument. The pinned result is parked and reported as added, all while
    /// maintenance is deferred.
    /// </summary>
    protected override void AddNewCore(C1.LiveLinq.LiveViews.ViewImpl.ItemAddingOutput output)
    {
        using (this.DeferMaintenance())
        {
            ViewRow<TSource> first;
            ViewRow<TInner> second;
            // Side == Second makes the first argument the primary; any other value makes the
            // second argument the primary.
            if (((BinaryViewImpl<TSource, TInner, TResult>)this).Side == OptionKind.Second)
            {
                first = base.FirstArgument.AddNewTakePrimary(output);
                second = base.SecondArgument.FakeRow();
            }
            else
            {
                first = base.FirstArgument.FakeRow();
                second = base.SecondArgument.AddNewTakePrimary(output);
            }

            JoinRow row = this.BuildJoinRow(first, second);
            // Pinning makes a later Remove of this row park it, and the row is parked at once, so
            // it counts and enumerates before any real partner exists.
            row.Pin();
            this.AddPendingRow(row);
            base.OnChanged(new RowChange<TResult>(row, RowChangeType.Add, -1, null));
        }
    }

    /// <summary>
    /// Rebuilds both indexes from the current source rows, then registers every existing joined row
    /// on both sides. Parked rows are discarded.
    /// </summary>
    protected override void RebuildCore()
    {
        Trace.WriteLineIf(tracingEnabled, "Start");
        Trace.IncrementIndent();
        this.pendingRows.Clear();
        this.leftSide.Rebuild();
        this.rightSide.Rebuild();
        // Each joined row is added to the left side under its first row and to the right side
        // under its second row, so both MatchCount values end up equal.
        foreach (JoinRow row in this.JoinedRows)
        {
            Trace.WriteLineIf(tracingEnabled, "{0} + {1} = {2}", row.First, row.Second, row.Item);
            this.leftSide.AddJoinedRow(row.First, row.Second, row);
            this.rightSide.AddJoinedRow(row.Second, row.First, row);
        }

        Trace.DecrementIndent();
        Trace.WriteLineIf(tracingEnabled, "End");
    }

    /// <summary>
    /// Enumerates the joined rows through the right side's matches, then every parked row.
    /// </summary>
    protected override IEnumerator<ViewRow<TResult>> GetEnumeratorCore()
    {
        foreach (ViewRow<TResult> row in this.rightSide)
        {
            yield return row;
        }

        foreach (KeyValuePair<ViewRow, List<ViewRow<TResult>>> pair in this.pendingRows)
        {
            foreach (ViewRow<TResult> row in pair.Value)
            {
                yield return row;
            }
        }
    }

    /// <summary>
    /// The left side's MatchCount equals the number of rows the right side enumerates, because
    /// every result is registered on both sides. Adding the parked rows gives the same total
    /// GetEnumeratorCore yields.
    /// </summary>
    protected override int GetCount()
    {
        return this.leftSide.MatchCount + this.pendingRows.Values.Sum(list => list.Count);
    }

    /// <summary>
    /// Runs the base checks first and then checks each side's index against the live source data.
    /// </summary>
    internal override void ValidateAnyway(bool full)
    {
        base.ValidateAnyway(full);
        this.leftSide.Validate();
        this.rightSide.Validate();
    }

    /// <summary>
    /// Index of one join argument. entries maps each own row to its current key and to its matched
    /// partner rows with their result rows, and keyItems maps each key to the own rows that have
    /// it. Partner lookups read the other side's keyItems directly, and every match is mirrored
    /// into the other side through AddJoinedRow and RemoveMatch.
    /// </summary>
    private abstract class JoinSideBase :
        IEnumerable<ViewRow<TResult>>
    {
        protected JoinSideBase(ViewImpl<TResult> result, IBinaryRowProjection<TSource, TInner, TResult> op)
        {
            this.op = op;
            this.result = result;
        }

        /// <summary>
        /// Number of result rows recorded in this side's entries; updated on every add and remove
        /// of a match.
        /// </summary>
        public int MatchCount { get; private set; }

        public abstract void AssignOtherRow(ViewRow<TResult> result, ViewRow<TInner> row);

        public abstract ViewRow<TResult> CreateJoinedRow(ViewRow<TSource> row, ViewRow<TInner> innerItem);

        /// <summary>
        /// Must be called before any other member, because the lookups and the partner side are
        /// null until then.
        /// </summary>
        public void Connect(FunctionArgument<TSource, TKey> leftLookup, FunctionArgument<TInner, TKey> rightLookup, JoinView<TInner, TSource, TKey, TResult>.JoinSideBase other)
        {
            this.leftLookup = leftLookup;
            this.rightLookup = rightLookup;
            this.other = other;
        }

        #region Read methods

        /// <summary>
        /// Yields every result row reachable from this side; rows that have never matched keep
        /// Matches null and are skipped.
        /// </summary>
        public IEnumerator<ViewRow<TResult>> GetEnumerator()
        {
            foreach (var queryEntry in entries.Values)
            {
                if (queryEntry.Matches == null)
                {
                    continue;
                }

                foreach (var viewRow in queryEntry.Matches.Values)
                {
                    yield return viewRow;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region Commands for the content

        /// <summary>
        /// Looks up the entry of a row that must already be indexed; an unknown row throws
        /// InvalidOperationException.
        /// </summary>
        private JoinEntry Find(ViewRow<TSource> item)
        {
            JoinEntry entry;

            if (!entries.TryGetValue(item, out entry))
            {
                throw new InvalidOperationException(C1.StringExtensions.InvariantFormat(EMCommon.ObservableSource_ItemWasNotAdded, item));
            }

            return entry;
        }

        /// <summary>
        /// Called by the partner side to drop one mirrored match. The row and its match must exist,
        /// otherwise the consistency check fails.
        /// </summary>
        public void RemoveMatch(ViewRow<TSource> item, ViewRow<TInner> subItem)
        {
            JoinEntry entry;

            if (!entries.TryGetValue(item, out entry))
            {
                Ensure.Fail();
            }

            if (!entry.Matches.Remove(subItem))
            {
                Ensure.Fail();
            }

            MatchCount--;
        }

        /// <summary>
        /// Indexes the row under its current key if it is not known yet, then records the match and
        /// increments MatchCount. A duplicate partner for the same row throws from Dictionary.Add.
        /// </summary>
        public void AddJoinedRow(ViewRow<TSource> item, ViewRow<TInner> subItem, ViewRow<TResult> queryResult)
        {
            JoinEntry entry;

            if (!entries.TryGetValue(item, out entry))
            {
                entry = new JoinEntry(this.leftLookup.SelectRow(item));
                entries.Add(item, entry);
                this.AddKeyEntry(entry.Key, item);
            }

            entry.EnsureMatches();

            entry.Matches.Add(subItem, queryResult);

            MatchCount++;
        }

        /// <summary>
        /// Re-indexes every current row with its key and no matches. RebuildCore then restores the
        /// matches, which is why MatchCount resets to zero here.
        /// </summary>
        public void Rebuild()
        {
            this.entries.Clear();
            this.keyItems.Clear();
            foreach (ViewRow<TSource> item in this.leftLookup)
            {
                TKey key = this.leftLookup.SelectRow(item);
                this.entries.Add(item, new JoinEntry(key));
                this.AddKeyEntry(key, item);
            }

            MatchCount = 0;
        }

        #endregion

        #region Various helper methods

        /// <summary>
        /// Rows sharing a key are kept in insertion order in a linked list created on first use.
        /// </summary>
        void AddKeyEntry(TKey key, ViewRow<TSource> item)
        {
            LinkedList<ViewRow<TSource>> linkedList;

            if (!this.keyItems.TryGetValue(key, out linkedList))
            {
                this.keyItems[key] = linkedList = new LinkedList<ViewRow<TSource>>();
            }

            linkedList.AddLast(item);
        }

        /// <summary>
        /// With one row left the whole key is dropped; otherwise the given row is removed from the
        /// key's list.
        /// </summary>
        void RemoveKeyEntry(TKey key, ViewRow<TSource> item)
        {
            var entries = this.keyItems[key];
            if (entries.Count == 1)
            {
                keyItems.Remove(key);
            }
            else
            {
                entries.Remove(item);
            }
        }

        #endregion

        #region Structures

        /// <summary>
        /// State kept for one indexed row: its last computed key and, once it has matched, a map
        /// from partner row to result row.
        /// </summary>
        public class JoinEntry
        {
            /// <summary>
            /// Stays null until the first match, which separates never-matched rows from rows whose
            /// matches were cleared.
            /// </summary>
            public Dictionary<ViewRow<TInner>, ViewRow<TResult>> Matches;
            public TKey Key;

            public void CreateMatches()
            {
                this.Matches = new Dictionary<ViewRow<TInner>, ViewRow<TResult>>();
            }

            internal void EnsureMatches()
            {
                if (this.Matches == null)
                {
                    CreateMatches();
                }
            }

            /// <summary>
            /// Uses the default equality comparer, so for example two equal string keys count as
            /// unchanged.
            /// </summary>
            public bool HasKey(TKey key)
            {
                return EqualityComparer<TKey>.Default.Equals(key, Key);
            }

            public JoinEntry(TKey key)
            {
                Matches = null;
                this.Key = key;
            }
        }

        #endregion

        #region Refresh methods

        /// <summary>
        /// A row queued for matching after the first pass of a log. IsExisting tells AddContent
        /// whether the entry already exists, and PendingRows holds result rows freed by a key
        /// change that can be reused.
        /// </summary>
        private struct PendingChange
        {
            internal ViewRow<TSource> Row;
            internal bool IsExisting;
            internal JoinEntry Entry;
            internal TKey Key;
            internal Queue<ViewRow<TResult>> PendingRows;
        }

        /// <summary>
        /// Handles a Modify or Replace of an indexed row. Each existing result is first
        /// re-evaluated in place. If the key did not change the work stops there; otherwise the row
        /// is re-keyed, its matches are removed from both sides, and their result rows are queued
        /// for reuse by AddContent.
        /// </summary>
        private void UpdateContent(ViewRow<TSource> item, RowChangeLog<TSource>.PendingRowState change, List<PendingChange> changes)
        {
            var entry = Find(item);

            // 1. first we need to remove all matching items
            if (entry.Matches != null)
            {
                // A partner whose removal is pending is not read; its Remove drops the result.
                foreach (var result in entry.Matches.Where(m => !m.Key.IsDetached).Select(m => m.Value))
                {
                    // The final flag is true for Modify and false for Replace.
                    op.TryInsert(result, -1, change.ChangeType != RowChangeType.Replace);
                }
            }

            // Recomputes the key from the row's current data and compares it with the key stored
            // in the entry.
            var newInnerKey = this.leftLookup.SelectRow(item);

            // key hasn't changed
            if (entry.HasKey(newInnerKey))
            {
                // The key is unchanged, so the partners stay the same; nothing is queued for
                // AddContent and the change is marked Skip.
                change.ChangeType = RowChangeType.Skip;

                return;
            }

            // The key index is moved before matching, so partners found later see this row under
            // its new key.
            this.RemoveKeyEntry(entry.Key, item);
            entry.Key = newInnerKey;

            this.AddKeyEntry(entry.Key, item);

            // 2. find new inner items and save them
            Queue<ViewRow<TResult>> savedPreviousMatches;
            if (entry.Matches != null)
            {
                // The old result rows are kept in match order; AddContent hands them to new
                // partners before creating any rows.
                savedPreviousMatches = new Queue<ViewRow<TResult>>();
                // remove all the previous matches
                foreach (var possibleMatch in entry.Matches.Keys)
                {
                    Trace.WriteLineIf(tracingEnabled, "Old match: {0}", item);

                    savedPreviousMatches.Enqueue(entry.Matches[possibleMatch]);

                    // Each partner drops its mirrored match, keeping both sides' MatchCount equal.
                    other.RemoveMatch(possibleMatch, item);
                }

                // All matches are subtracted at once; Clear leaves Matches non-null but empty.
                MatchCount -= entry.Matches.Count;

                entry.Matches.Clear();
            }
            else
            {
                savedPreviousMatches = null;
            }

            // Queued even when there were no previous matches, so the row is still matched under
            // its new key.
            changes.Add(new PendingChange
                {
                    Row = item,
                    IsExisting = true,
                    Entry = entry,
                    Key = newInnerKey,
                    PendingRows = savedPreviousMatches
                });
        }

        /// <summary>
        /// Removes an indexed row and all its matches from both sides, then reports each of its
        /// result rows as removed.
        /// </summary>
        private void RemoveContent(ViewRow<TSource> item, RowModification modification)
        {
            Trace.WriteLineIf(tracingEnabled, "Item = {0}", item);

            var entry = Find(item);

            if (entry.Matches == null || entry.Matches.Count == 0)
            {
                Trace.WriteLineIf(tracingEnabled, "No matches found");
            }
            else
            {
                foreach (var possibleMatch in entry.Matches)
                {
                    ViewRow<TInner> innerItem = possibleMatch.Key;
                    ViewRow<TResult> queryResult = possibleMatch.Value;

                    Trace.WriteLineIf(tracingEnabled, "Matching another item: {0}", innerItem);

                    // Result rows are re-evaluated only when the source can still expose deleted
                    // values and a modification record came with the change.
                    if (this.leftLookup.View.IsDeletedStateAvailable && modification != null)
                    {
                        op.TryInsert(queryResult, -1, !modification.isModify);
                    }

                    other.RemoveMatch(innerItem, item);
                }

                MatchCount -= entry.Matches.Count;
                Trace.WriteLineIf(tracingEnabled, "New count: {0}", MatchCount);
            }

            // The entry's Matches are still filled at this point, so the loop below can report
            // each result row.
            this.entries.Remove(item);

            this.RemoveKeyEntry(entry.Key, item);

            if ((entry.Matches != null) && (entry.Matches.Count >= 0))
            {
                foreach (var queryResult in entry.Matches.Values)
                {
                    this.result.OnChanged(queryResult, RowChangeType.Remove);
                }
            }
        }

        /// <summary>
        /// First pass over a log. Removes are applied at once, Modify and Replace go through
        /// UpdateContent, and Adds are queued with their key; the returned list feeds AddContent.
        /// </summary>
        private List<PendingChange> MergeChanges(RowChangeLog<TSource> changes, bool materialize)
        {
            var updatesAndInserts = new List<PendingChange>(changes.Count);

            // first pass, find removing and updating items
            // treat as inserted all items whose key changed
            var set = materialize ? changes.ToList() : changes as IEnumerable<KeyValuePair<ViewRow<TSource>, RowChangeLog<TSource>.PendingRowState>>;

            // With materialize set, the log was copied to a list first, so this loop walks the
            // copy instead of the log.
            foreach (var pair in set)
            {
                ViewRow<TSource> item = pair.Key;
                RowChangeLog<TSource>.PendingRowState change = pair.Value;

                var type = change.ChangeType;

                switch (type)
                {
                    case RowChangeType.Modify:
                    case RowChangeType.Replace:
                        this.UpdateContent(item, change, updatesAndInserts);
                        break;

                    case RowChangeType.Remove:
                        RemoveContent(item, change.modification);
                        break;

                    // New rows are not indexed yet; AddContent creates their entries.
                    case RowChangeType.Add:
                        // items that stick around are the remaining candidates
                        updatesAndInserts.Add(new PendingChange
                            {
                                Row = item,
                                IsExisting = false,
                                Key = leftLookup.SelectRow(item)
                            });
                        break;

                    default:
                        // Any change type not handled here throws.
                        throw new ArgumentOutOfRangeException();

                    // A Reset needs no work from this pass.
                    case RowChangeType.Reset:
                        break;
                }
            }

            return updatesAndInserts;
        }

        /// <summary>
        /// Second pass. Each queued row is indexed if new, then paired with every live partner that
        /// has the same key. Saved result rows are reused first and reported as Replace; any rows
        /// created beyond them are reported as Add. Saved rows left unused are reported as Remove.
        /// For example, a row that had 3 matches and moves to a key with 1 partner reuses one row
        /// and removes 2.
        /// </summary>
        private void AddContent(List<PendingChange> updatesAndInserts)
        {
            // all that's left over are the updated or newly inserted items
            foreach (var oldEntries in updatesAndInserts)
            {
                ViewRow<TSource> item = oldEntries.Row;
                TKey innerKey = oldEntries.Key;
                Trace.WriteLineIf(tracingEnabled, "Row = {0}, Key = {1}", item, innerKey);

                JoinEntry entry;
                if (oldEntries.IsExisting)
                {
                    // Rows queued by UpdateContent already have an entry under the new key.
                    entry = entries[item];
                }
                else
                {
                    entry = new JoinEntry(innerKey);
                    entries.Add(item, entry);
                    this.AddKeyEntry(innerKey, item);
                }

                IEnumerable<ViewRow<TInner>> keys = Enumerable.Empty<ViewRow<TInner>>();

                LinkedList<ViewRow<TInner>> linkedList;
                // A null key never matches, even though keyItems can store null keys; Validate
                // expects null-keyed rows to have no matches.
                if (innerKey != null && other.keyItems.TryGetValue(innerKey, out linkedList))
                {
                    // A partner whose removal is pending in the other side's log is not matched.
                    keys = linkedList.Where(i => !i.IsDetached);
                }

                using (var enumerator = keys.GetEnumerator())
                {
                    if (!enumerator.MoveNext())
                    {
                        Trace.WriteLineIf(tracingEnabled, "No matches");
                    }
                    else
                    {
                        entry.EnsureMatches();

                        Trace.WriteLineIf(tracingEnabled, "Matches:");
                        Trace.IncrementIndent();

                        do
                        {
                            ViewRow<TInner> innerItem = enumerator.Current;

                            bool replace = false;
                            ViewRow<TResult> queryResult;
                            TResult oldItem = default(TResult);

                            Trace.WriteLineIf(tracingEnabled, "Inner item: {0}", innerItem);

                            // The queue drains in the order the old matches were saved.
                            if (oldEntries.PendingRows != null && oldEntries.PendingRows.Count > 0)
                            {
                                replace = true;
                                queryResult = oldEntries.PendingRows.Dequeue();
                                oldItem = queryResult.Item;

                                this.AssignOtherRow(queryResult, innerItem);

                                // The reused row is pointed at its new partner and its item is
                                // recomputed from the two source items.
                                queryResult.Item = op.Invoke22(item.Item, innerItem.Item);
                            }
                            else
                            {
                                queryResult = this.CreateJoinedRow(item, innerItem);
                            }

                            // The match is mirrored into the partner side before this side records
                            // it, so both indexes hold the same result row.
                            other.AddJoinedRow(innerItem, item, queryResult);

                            entry.Matches.Add(innerItem, queryResult);
                            MatchCount++;

                            if (replace)
                            {
                                result.OnReplaced(
                                    queryResult,
                                    oldItem);
                            }
                            else
                            {
                                result.OnChanged(queryResult, RowChangeType.Add);
                            }
                        } while (enumerator.MoveNext());

                        Trace.DecrementIndent();
                        Trace.WriteLineIf(tracingEnabled, "--------");
                    }
                }

                // Result rows that had no new partner to go to are reported as removed.
                if (oldEntries.PendingRows != null)
                {
                    while (oldEntries.PendingRows.Count > 0)
                    {
                        result.OnChanged(
                            oldEntries.PendingRows.Dequeue(),
                            RowChangeType.Remove);
                    }
                }
            }
        }

        /// <summary>
        /// Runs both passes on one log; the second pass is skipped when nothing was added or
        /// re-keyed.
        /// </summary>
        public void Apply(RowChangeLog<TSource> changes, bool materialize)
        {
            var updatesAndInserts = this.MergeChanges(changes, materialize);
            if (updatesAndInserts.Count > 0)
            {
                this.AddContent(updatesAndInserts);
            }
        }

        /// <summary>
        /// Checks the index against live data. Each row's stored key must equal its current key,
        /// null keys must have no matches, the set of matches must equal all other-side rows with
        /// the same key, and each result item must equal a freshly built join of the pair.
        /// </summary>
        public void Validate()
        {
            var comparer = EqualityComparer<TKey>.Default;

            // loop trough all items on the left side
            foreach (ViewRow<TSource> item in leftLookup)
            {
                var queryEntry = entries[item];
                if (!comparer.Equals(leftLookup.SelectRow(item), queryEntry.Key))
                {
                    Ensure.Fail("Invalid key in entry");
                }

                var innerItems = queryEntry.Matches ?? new Dictionary<ViewRow<TInner>, ViewRow<TResult>>();

                // A row with a null key must have no matches, because AddContent never pairs null
                // keys.
                if (queryEntry.Key == null)
                {
                    // matching null
                    Ensure.That(innerItems.Count == 0);

                    continue;
                }

                // find all items in other side which satisfy the condition
                Ensure.That(Sequence.SetEquals<ViewRow>(
                    rightLookup.View
                        .AsRowSequence()
                        .Where(r => comparer.Equals(rightLookup.SelectRow((ViewRow<TInner>)r), queryEntry.Key)),

                    innerItems.Keys));

                // for each item check the result
                foreach (var matchingItem in innerItems)
                {
                    ViewRow<TInner> innerItem = matchingItem.Key;
                    ViewRow<TResult> resultRow = matchingItem.Value;

                    // validate the collision key
                    if (!comparer.Equals(queryEntry.Key, rightLookup.SelectRow(innerItem)))
                    {
                        Ensure.Fail("Invalid inner item in entry");
                    }

                    // A temporary join row is built only to compare its item; it is not registered
                    // anywhere.
                    if (!Equals(CreateJoinedRow(item, innerItem).Item, resultRow.Item))
                    {
                        Ensure.Fail("Invalid result in entry");
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// The view that receives Add, Remove and Replace notifications for result rows.
        /// </summary>
        private readonly ViewImpl<TResult> result;
        FunctionArgument<TSource, TKey> leftLookup;
        FunctionArgument<TInner, TKey> rightLookup;
        /// <summary>
        /// Projection used to recompute and re-insert result items, with this side's row passed as
        /// the first argument.
        /// </summary>
        private readonly IBinaryRowProjection<TSource, TInner, TResult> op;

        private readonly Dictionary<ViewRow<TSource>, JoinEntry> entries = new Dictionary<ViewRow<TSource>, JoinEntry>();
        /// <summary>
        /// Grouping of own rows by key; the partner side reads it during AddContent.
        /// </summary>
        private readonly NullKeyDictionary<TKey, LinkedList<ViewRow<TSource>>> keyItems = new NullKeyDictionary<TKey, LinkedList<ViewRow<TSource>>>();
        /// <summary>
        /// The mirrored side, wired in Connect; it receives RemoveMatch and AddJoinedRow calls so
        /// both indexes stay in step.
        /// </summary>
        JoinView<TInner, TSource, TKey, TResult>.JoinSideBase other;
    }

    /// <summary>
    /// Side over the first argument; its partners are second-argument rows, so a partner change
    /// sets a result's Second.
    /// </summary>
    private sealed class LeftJoinSide : JoinSideBase
    {
        public LeftJoinSide(JoinView<TSource, TInner, TKey, TResult> join)
            : base(join, join.Transform)
        {
            this.join = join;
        }

        public override void AssignOtherRow(ViewRow<TResult> result, ViewRow<TInner> row)
        {
            ((JoinRow)result).Second = row;
        }

        public override ViewRow<TResult> CreateJoinedRow(ViewRow<TSource> row, ViewRow<TInner> innerItem)
        {
            return this.join.BuildJoinRow(row, innerItem);
        }

        readonly JoinView<TSource, TInner, TKey, TResult> join;
    }

    /// <summary>
    /// Side over the second argument, built from the swapped generic type so its own rows are
    /// TInner.
    /// </summary>
    private sealed class RightJoinSide : JoinView<TInner, TSource, TKey, TResult>.JoinSideBase
    {
        /// <summary>
        /// The transform is wrapped so its argument order fits this side, which passes its own
        /// TInner item first to Invoke22.
        /// </summary>
        public RightJoinSide(JoinView<TSource, TInner, TKey, TResult> join)
            : base(join, new SwappedBinaryView<TInner, TSource, TResult>(join.Transform))
        {
            this.join = join;
        }

        public override void AssignOtherRow(ViewRow<TResult> result, ViewRow<TSource> row)
        {
            ((JoinRow)result).First = row;
        }

        /// <summary>
        /// Puts the arguments back into first/second order before building, so both sides create
        /// identical join rows for the same pair.
        /// </summary>
        public override ViewRow<TResult> CreateJoinedRow(ViewRow<TInner> row, ViewRow<TSource> innerItem)
        {
            return this.join.BuildJoinRow(innerItem, row);
        }

        readonly JoinView<TSource, TInner, TKey, TResult> join;
    }
}
