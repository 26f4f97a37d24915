internal partial class SearchIndex<T> {
    private abstract partial class IndexBase<TKey> : IndexQueryBase2<TKey, T>, IJoinableScanner<T, TKey>, C1.LiveLinq.Indexing.Search.IIndexScanner<T, TKey>, C1.LiveLinq.Indexing.Search.IIndexScanner<T>, SearchIndex<T>.IIndexMarker, System.Collections.Generic.IEnumerable<T>, System.Collections.IEnumerable, IValidatable {
        private sealed partial class IndexJoin<TElement1, TResult> : JoinEnumerableBase<T, TElement1, TResult> {
            internal sealed partial class KeyJoinEnumerator : System.Collections.Generic.IEnumerator<TResult>, System.IDisposable, System.Collections.IEnumerator {
                /// <summary>
                /// Position in the join. 0 means not started; 1 to 5 record where the last result
                /// was produced, so the next MoveNext resumes there. -3 to -8 mark a running phase
                /// and -1 marks finished. Dispose reads this value to know which enumerators are
                /// open.
                /// </summary>
                private int state;
                /// <summary>
                /// Last pair built by SelectResult; it stays default until the first successful
                /// MoveNext.
                /// </summary>
                private TResult current;
                /// <summary>
                /// Join that supplies both indexes and SelectResult. It must be assigned before the
                /// first MoveNext, because MoveNextCore reads it at once.
                /// </summary>
                public SearchIndex<T>.IndexBase<TKey>.IndexJoin<TElement1, TResult> owner;
                /// <summary>
                /// Left item held fixed while innerEnumerator walks right items. It is either the
                /// only left item or the current item of the outer loop over the left node.
                /// </summary>
                private T leftKey;
                /// <summary>
                /// Walks right items. In the single-left phase and the right-driven phase it runs
                /// over the right node itself; in the left-driven phase it is a fresh pass over
                /// innerCached for each left item.
                /// </summary>
                private System.Collections.Generic.IEnumerator<TElement1> innerEnumerator;
                /// <summary>
                /// Right item held fixed while leftEnumerator walks left items.
                /// </summary>
                private TElement1 innerValue;
                /// <summary>
                /// Walks left items. In the single-right phase and as the driver of the left-driven
                /// phase it runs over the left node itself; in the right-driven phase it is a fresh
                /// pass over leftCache for each right item.
                /// </summary>
                private System.Collections.Generic.IEnumerator<T> leftEnumerator;
                /// <summary>
                /// Right node wrapped by CacheIfQuery so it can be walked once per left item.
                /// </summary>
                private System.Collections.Generic.IEnumerable<TElement1> innerCached;
                /// <summary>
                /// Left node wrapped by CacheIfQuery so it can be walked once per right item.
                /// </summary>
                private System.Collections.Generic.IEnumerable<T> leftCache;
                [System.Diagnostics.DebuggerHidden]
                public KeyJoinEnumerator(int initialState) {
                    // MoveNextCore starts the join only from 0; any value it has no case for makes
                    // it return false.
                    state = initialState;
                }
                /// <summary>
                /// Releases only the enumerators open in the current state; in the nested phases the
                /// driving enumerator is released even if disposing the inner pass throws.
                /// </summary>
                [System.Diagnostics.DebuggerHidden]
                void System.IDisposable.Dispose() {
                    // The state is read once here, because every Dispose helper below overwrites
                    // it.
                    int currentState = state;
                    switch (currentState) {
                    // -3 and 2 belong to the single-left phase, where only innerEnumerator is
                    // open.
                    case -3:
                    case 2:
                        DisposeInner();
                        break;
                    // -4 and 3 belong to the single-right phase, where only leftEnumerator is
                    // open.
                    case -4:
                    case 3:
                        DisposeOuter();
                        break;
                    // Left-driven phase. At -5 only the driving left enumerator is open, between
                    // two passes; at -6 and 4 a pass over the cached right is open too.
                    case -6:
                    case -5:
                    case 4:
                        try {
                            // Only -6 and 4 hold an open pass over the cached right.
                            if (currentState == -6 || currentState == 4) {
                                DisposeInnerCached();
                            }
                        } finally {
                            DisposeOuterFinal();
                        }
                        break;
                    // Right-driven phase. innerEnumerator over the right node drives the loop; -8
                    // and 5 also hold a pass over the cached left, while -7 sits between passes.
                    case -8:
                    case -7:
                    case 5:
                        try {
                            if (currentState == -8 || currentState == 5) {
                                DisposeOuterCached();
                            }
                        } finally {
                            DisposeInnerFinal();
                        }
                        break;
                    }
                }
                /// <summary>
                /// If MoveNextCore throws, handled stays false, and the finally disposes whatever
                /// the current state has open before the exception propagates. A normal true or
                /// false return leaves cleanup to the phase methods or to a later Dispose.
                /// </summary>
                bool System.Collections.IEnumerator.MoveNext() {
                    bool handled = false;
                    try {
                        bool result = MoveNextCore();
                        handled = true;
                        return result;
                    } finally {
                        if (!handled) {
                            ((System.IDisposable)this).Dispose();
                        }
                    }
                }
                private bool MoveNextCore() {
                    // join.owner is the left index and join.rightIndex the right one. SelectResult
                    // always receives the left item first, whichever side drives a loop.
                    SearchIndex<T>.IndexBase<TKey>.IndexJoin<TElement1, TResult> join = owner;
                    switch (state) {
                    case 0: {
                            state = -1;
                            // Only the root node of the right index takes part. Its key is looked
                            // up in the left index, so the results pair the left group and the
                            // right group that share that one key.
                            SearchIndex<TElement1>.IndexBase<TKey>.IndexNode right = (object)join.rightIndex.Root2 as SearchIndex<TElement1>.IndexBase<TKey>.IndexNode;
                            // A null root key gives an empty join.
                            if ((object)right.Key == null) {
                                return false;
                            }
                            // If the left index has no node for that key, there is no match and
                            // nothing is produced.
                            IndexNode left = (object)join.owner.FindNode(right.Key) as IndexNode;
                            if (left == null) {
                                return false;
                            }
                            // ItemCount chooses how to walk the cross product of the two groups. A
                            // side with one item is read with GetSingleItem instead of an
                            // enumerator.
                            if (left.ItemCount == 1) {
                                if (right.ItemCount == 1) {
                                    // One item on each side gives exactly one result; state 1
                                    // makes the next MoveNext end the sequence.
                                    current = join.SelectResult(left.GetSingleItem(), right.GetSingleItem());
                                    state = 1;
                                    return true;
                                }
                                // One left item against several right items: walk the right node
                                // once, pairing each right item with that left item.
                                leftKey = left.GetSingleItem();
                                innerEnumerator = right.GetEnumerator();
                                state = -3;
                                return ContinueSingleLeft();
                            }
                            // Several left items against one right item: walk the left node once
                            // against the fixed right item.
                            if (right.ItemCount == 1) {
                                innerValue = right.GetSingleItem();
                                leftEnumerator = left.GetEnumerator();
                                state = -4;
                                return ContinueSingleRight();
                            }
                            // Both sides have several items. The side with fewer items drives the
                            // outer loop, and the other side is wrapped by CacheIfQuery and walked
                            // once per outer item. For 2 left and 3 right items the left side
                            // drives, giving 6 results in the order l1r1, l1r2, l1r3, l2r1, l2r2,
                            // l2r3.
                            if (left.ItemCount < right.ItemCount) {
                                innerCached = C1.LiveLinq.Sequence.CacheIfQuery<TElement1>(right);
                                leftEnumerator = left.GetEnumerator();
                                state = -5;
                                return ContinueLeftOverCachedRight();
                            }
                            // Equal counts, or more left items than right, land here, and the
                            // right side drives. For 3 left and 2 right items the results run
                            // l1r1, l2r1, l3r1, l1r2, l2r2, l3r2.
                            leftCache = C1.LiveLinq.Sequence.CacheIfQuery<T>(left);
                            innerEnumerator = right.GetEnumerator();
                            state = -7;
                            return ContinueRightOverCachedLeft();
                        }
                    // The single 1x1 result has been produced; finish.
                    case 1:
                        state = -1;
                        return false;
                    // Each positive state names the phase that produced the last result. It is set
                    // back to that phase's running state before the phase continues, so Dispose
                    // still sees what is open if the step throws.
                    case 2:
                        state = -3;
                        return ContinueSingleLeft();
                    case 3:
                        state = -4;
                        return ContinueSingleRight();
                    case 4:
                        state = -6;
                        return ContinueLeftOverCachedRight();
                    case 5:
                        state = -8;
                        return ContinueRightOverCachedLeft();
                    // Covers -1 and any running state, so calls made after the end keep returning
                    // false.
                    default:
                        return false;
                    }
                }
                /// <summary>
                /// Pairs the next right item with leftKey. When the right node runs out, it
                /// disposes the enumerator, which sets state to -1, and then drops the held
                /// references.
                /// </summary>
                private bool ContinueSingleLeft() {
                    if (innerEnumerator.MoveNext()) {
                        current = owner.SelectResult(leftKey, innerEnumerator.Current);
                        state = 2;
                        return true;
                    }
                    DisposeInner();
                    innerEnumerator = null;
                    leftKey = default(T);
                    return false;
                }
                /// <summary>
                /// Same as ContinueSingleLeft with the sides swapped: the left node is walked
                /// against the fixed innerValue.
                /// </summary>
                private bool ContinueSingleRight() {
                    if (leftEnumerator.MoveNext()) {
                        current = owner.SelectResult(leftEnumerator.Current, innerValue);
                        state = 3;
                        return true;
                    }
                    DisposeOuter();
                    leftEnumerator = null;
                    innerValue = default(TElement1);
                    return false;
                }
                /// <summary>
                /// While a pass over the cached right is open, each call yields one pair. When the
                /// pass ends it is disposed, state falls back to -5, and the next left item starts
                /// a new pass. When the left side runs out, state ends at -1 and the cache is
                /// released.
                /// </summary>
                private bool ContinueLeftOverCachedRight() {
                    while (true) {
                        // innerEnumerator is null on entry from MoveNextCore, so the first round
                        // goes straight to fetching the first left item.
                        if (innerEnumerator != null) {
                            if (innerEnumerator.MoveNext()) {
                                current = owner.SelectResult(leftKey, innerEnumerator.Current);
                                state = 4;
                                return true;
                            }
                            DisposeInnerCached();
                            innerEnumerator = null;
                            leftKey = default(T);
                        }
                        if (!leftEnumerator.MoveNext()) {
                            DisposeOuterFinal();
                            leftEnumerator = null;
                            innerCached = null;
                            return false;
                        }
                        leftKey = leftEnumerator.Current;
                        innerEnumerator = innerCached.GetEnumerator();
                        // -6 records that both enumerators are open, so a Dispose during the next
                        // step closes both.
                        state = -6;
                    }
                }
                /// <summary>
                /// The same nested loop with the roles swapped. Right items drive, and each one
                /// starts a fresh pass over leftCache. State is -7 between passes, -8 during a pass
                /// and 5 after a yield.
                /// </summary>
                private bool ContinueRightOverCachedLeft() {
                    while (true) {
                        // leftEnumerator is null on first entry, so the loop begins by taking the
                        // first right item.
                        if (leftEnumerator != null) {
                            if (leftEnumerator.MoveNext()) {
                                current = owner.SelectResult(leftEnumerator.Current, innerValue);
                                state = 5;
                                return true;
                            }
                            DisposeOuterCached();
                            leftEnumerator = null;
                            innerValue = default(TElement1);
                        }
                        if (!innerEnumerator.MoveNext()) {
                            DisposeInnerFinal();
                            innerEnumerator = null;
                            leftCache = null;
                            return false;
                        }
                        innerValue = innerEnumerator.Current;
                        leftEnumerator = leftCache.GetEnumerator();
                        state = -8;
                    }
                }
                /// <summary>
                /// DisposeInner, DisposeOuter, DisposeOuterFinal and DisposeInnerFinal all set
                /// state to -1 before releasing their enumerator. DisposeInnerCached and
                /// DisposeOuterCached instead set the between-pass states -5 and -7, because the
                /// driving enumerator is still open.
                /// </summary>
                private void DisposeInner() {
                    state = -1;
                    if (innerEnumerator != null) {
                        innerEnumerator.Dispose();
                    }
                    return;
                }
                private void DisposeOuter() {
                    state = -1;
                    if (leftEnumerator != null) {
                        leftEnumerator.Dispose();
                    }
                    return;
                }
                private void DisposeOuterFinal() {
                    state = -1;
                    if (leftEnumerator != null) {
                        leftEnumerator.Dispose();
                    }
                    return;
                }
                /// <summary>
                /// Falls back to -5 because the driving left enumerator stays open. The caller then
                /// either starts the next pass or, from Dispose, closes the left enumerator in its
                /// finally.
                /// </summary>
                private void DisposeInnerCached() {
                    state = -5;
                    if (innerEnumerator != null) {
                        innerEnumerator.Dispose();
                    }
                    return;
                }
                private void DisposeInnerFinal() {
                    state = -1;
                    if (innerEnumerator != null) {
                        innerEnumerator.Dispose();
                    }
                    return;
                }
                /// <summary>
                /// Falls back to -7 because the right enumerator that drives the loop is still
                /// open.
                /// </summary>
                private void DisposeOuterCached() {
                    state = -7;
                    if (leftEnumerator != null) {
                        leftEnumerator.Dispose();
                    }
                    return;
                }
                /// <summary>
                /// Returns the value stored by the last successful step without checking state.
                /// Before the first MoveNext it gives default; after the end it keeps the last
                /// result.
                /// </summary>
                TResult System.Collections.Generic.IEnumerator<TResult>.Current {
                    [System.Diagnostics.DebuggerHidden]
                    get {
                        return current;
                    }
                }
                /// <summary>
                /// Rewinding is not supported; run the join again with a new enumerator.
                /// </summary>
                [System.Diagnostics.DebuggerHidden]
                void System.Collections.IEnumerator.Reset() {
                    throw new System.NotSupportedException();
                }
                object System.Collections.IEnumerator.Current {
                    [System.Diagnostics.DebuggerHidden]
                    get {
                        return current;
                    }
                }
            }
            /// <summary>
            /// Runs the same state machine and the same case split as KeyJoinEnumerator. The
            /// difference is that it pairs the root node of the left index with the root node of
            /// the right index, and only when the two root keys are equal under the left index's
            /// comparer.
            /// </summary>
            internal sealed class BothSingleEnumerator : System.Collections.Generic.IEnumerator<TResult>, System.IDisposable, System.Collections.IEnumerator {
                /// <summary>
                /// Same encoding as in KeyJoinEnumerator: 0 start, 1 to 5 after a result, -3 to -8
                /// running phases, -1 finished.
                /// </summary>
                private int state;
                private TResult current;
                public SearchIndex<T>.IndexBase<TKey>.IndexJoin<TElement1, TResult> owner;
                /// <summary>
                /// Left item held fixed while innerEnumerator walks the right root's items.
                /// </summary>
                private T outerKey;
                private System.Collections.Generic.IEnumerator<TElement1> innerEnumerator;
                private TElement1 innerValue;
                /// <summary>
                /// Walks left items, either over the left root node directly or as a fresh pass
                /// over outerCached for each right item.
                /// </summary>
                private System.Collections.Generic.IEnumerator<T> outerEnumerator;
                /// <summary>
                /// Right root node wrapped by CacheIfQuery for the phase where left items drive.
                /// </summary>
                private System.Collections.Generic.IEnumerable<TElement1> innerCached;
                /// <summary>
                /// Left root node wrapped by CacheIfQuery for the phase where right items drive.
                /// </summary>
                private System.Collections.Generic.IEnumerable<T> outerCached;
                [System.Diagnostics.DebuggerHidden]
                public BothSingleEnumerator(int initialState) {
                    state = initialState;
                }
                /// <summary>
                /// Cleanup follows the state. In the nested phases the driving enumerator is closed
                /// in a finally, so it is still released when closing the inner pass throws.
                /// </summary>
                [System.Diagnostics.DebuggerHidden]
                void System.IDisposable.Dispose() {
                    int currentState = state;
                    switch (currentState) {
                    case -3:
                    case 2:
                        DisposeInner();
                        break;
                    case -4:
                    case 3:
                        DisposeOuter();
                        break;
                    // Left-driven phase. At -5 only outerEnumerator is open; at -6 and 4 a pass
                    // over innerCached is open too.
                    case -6:
                    case -5:
                    case 4:
                        try {
                            if (currentState == -6 || currentState == 4) {
                                DisposeInnerCached();
                            }
                        } finally {
                            DisposeOuterCached();
                        }
                        break;
                    // Right-driven phase. At -8 and 5 a pass over outerCached is also open, and
                    // DisposeOuterFinal closes it before innerEnumerator is released.
                    case -8:
                    case -7:
                    case 5:
                        try {
                            if (currentState == -8 || currentState == 5) {
                                DisposeOuterFinal();
                            }
                        } finally {
                            DisposeInnerFinal();
                        }
                        break;
                    }
                }
                /// <summary>
                /// Same guard as in KeyJoinEnumerator: an exception from MoveNextCore disposes
                /// whatever the current state holds open.
                /// </summary>
                bool System.Collections.IEnumerator.MoveNext() {
                    bool handled = false;
                    try {
                        bool result = MoveNextCore();
                        handled = true;
                        return result;
                    } finally {
                        if (!handled) {
                            ((System.IDisposable)this).Dispose();
                        }
                    }
                }
                private bool MoveNextCore() {
                    SearchIndex<T>.IndexBase<TKey>.IndexJoin<TElement1, TResult> join = owner;
                    switch (state) {
                    case 0: {
                            state = -1;
                            // Equal is evaluated before the null test, so the comparer also
                            // receives a null left key. The join is empty when the root keys
                            // differ or the left root key is null.
                            if (!C1.LiveLinq.Comparers.ComparerExtensions.Equal<TKey>(join.owner.Comparer, join.owner.Root2.Key, join.rightIndex.Root2.Key) || (object)join.owner.Root2.Key == null) {
                                return false;
                            }
                            IndexNode left = (object)join.owner.Root2 as IndexNode;
                            SearchIndex<TElement1>.IndexBase<TKey>.IndexNode right = (object)join.rightIndex.Root2 as SearchIndex<TElement1>.IndexBase<TKey>.IndexNode;
                            // From here on the split matches KeyJoinEnumerator: 1x1 gives a single
                            // result, and a one-item side is held fixed while the other side is
                            // walked.
                            if (left.ItemCount == 1) {
                                if (right.ItemCount == 1) {
                                    current = join.SelectResult(left.GetSingleItem(), right.GetSingleItem());
                                    state = 1;
                                    return true;
                                }
                                outerKey = left.GetSingleItem();
                                innerEnumerator = right.GetEnumerator();
                                state = -3;
                                return ContinueSingleOuter();
                            }
                            if (right.ItemCount == 1) {
                                innerValue = right.GetSingleItem();
                                outerEnumerator = left.GetEnumerator();
                                state = -4;
                                return ContinueSingleInner();
                            }
                            // With several items on both sides, the smaller side drives. For 4
                            // left and 4 right items the counts are equal, so the right side
                            // drives and 16 results come out in four runs, one per right item.
                            if (left.ItemCount < right.ItemCount) {
                                innerCached = C1.LiveLinq.Sequence.CacheIfQuery<TElement1>(right);
                                outerEnumerator = left.GetEnumerator();
                                state = -5;
                                return ContinueOuterOverCachedInner();
                            }
                            outerCached = C1.LiveLinq.Sequence.CacheIfQuery<T>(left);
                            innerEnumerator = right.GetEnumerator();
                            state = -7;
                            return ContinueInnerOverCachedOuter();
                        }
                    case 1:
                        state = -1;
                        return false;
                    case 2:
                        state = -3;
                        return ContinueSingleOuter();
                    case 3:
                        state = -4;
                        return ContinueSingleInner();
                    case 4:
                        state = -6;
                        return ContinueOuterOverCachedInner();
                    case 5:
                        state = -8;
                        return ContinueInnerOverCachedOuter();
                    default:
                        return false;
                    }
                }
                /// <summary>
                /// Pairs each remaining right item with outerKey. When the right node runs out, the
                /// enumerator is disposed and state ends at -1.
                /// </summary>
                private bool ContinueSingleOuter() {
                    if (innerEnumerator.MoveNext()) {
                        current = owner.SelectResult(outerKey, innerEnumerator.Current);
                        state = 2;
                        return true;
                    }
                    DisposeInner();
                    innerEnumerator = null;
                    outerKey = default(T);
                    return false;
                }
                /// <summary>
                /// Pairs each remaining left item with innerValue. When the left node runs out, the
                /// enumerator is disposed and state ends at -1.
                /// </summary>
                private bool ContinueSingleInner() {
                    if (outerEnumerator.MoveNext()) {
                        current = owner.SelectResult(outerEnumerator.Current, innerValue);
                        state = 3;
                        return true;
                    }
                    DisposeOuter();
                    outerEnumerator = null;
                    innerValue = default(TElement1);
                    return false;
                }
                /// <summary>
                /// One pair per call while a pass over innerCached is open. After each pass state
                /// falls back to -5; when outerEnumerator is exhausted, state ends at -1.
                /// </summary>
                private bool ContinueOuterOverCachedInner() {
                    while (true) {
                        if (innerEnumerator != null) {
                            if (innerEnumerator.MoveNext()) {
                                current = owner.SelectResult(outerKey, innerEnumerator.Current);
                                state = 4;
                                return true;
                            }
                            DisposeInnerCached();
                            innerEnumerator = null;
                            outerKey = default(T);
                        }
                        if (!outerEnumerator.MoveNext()) {
                            DisposeOuterCached();
                            outerEnumerator = null;
                            innerCached = null;
                            return false;
                        }
                        outerKey = outerEnumerator.Current;
                        innerEnumerator = innerCached.GetEnumerator();
                        state = -6;
                    }
                }
                /// <summary>
                /// Right items drive; each one opens a pass over outerCached. State is -7 between
                /// passes and ends at -1 when the right node is exhausted.
                /// </summary>
                private bool ContinueInnerOverCachedOuter() {
                    while (true) {
                        if (outerEnumerator != null) {
                            if (outerEnumerator.MoveNext()) {
                                current = owner.SelectResult(outerEnumerator.Current, innerValue);
                                state = 5;
                                return true;
                            }
                            DisposeOuterFinal();
                            outerEnumerator = null;
                            innerValue = default(TElement1);
                        }
                        if (!innerEnumerator.MoveNext()) {
                            DisposeInnerFinal();
                            innerEnumerator = null;
                            outerCached = null;
                            return false;
                        }
                        innerValue = innerEnumerator.Current;
                        outerEnumerator = outerCached.GetEnumerator();
                        state = -8;
                    }
                }
                private void DisposeInner() {
                    state = -1;
                    if (innerEnumerator != null) {
                        innerEnumerator.Dispose();
                    }
                    return;
                }
                private void DisposeOuter() {
                    state = -1;
                    if (outerEnumerator != null) {
                        outerEnumerator.Dispose();
                    }
                    return;
                }
                /// <summary>
                /// Sets state to -1. It ends the left-driven phase after the last left item, and it
                /// also closes the driver from Dispose.
                /// </summary>
                private void DisposeOuterCached() {
                    state = -1;
                    if (outerEnumerator != null) {
                        outerEnumerator.Dispose();
                    }
                    return;
                }
                private void DisposeInnerCached() {
                    state = -5;
                    if (innerEnumerator != null) {
                        innerEnumerator.Dispose();
                    }
                    return;
                }
                private void DisposeInnerFinal() {
                    state = -1;
                    if (innerEnumerator != null) {
                        innerEnumerator.Dispose();
                    }
                    return;
                }
                /// <summary>
                /// Sets state to -7 rather than -1, because the right enumerator that drives the
                /// loop stays open after this pass over outerCached is closed.
                /// </summary>
                private void DisposeOuterFinal() {
                    state = -7;
                    if (outerEnumerator != null) {
                        outerEnumerator.Dispose();
                    }
                    return;
                }
                TResult System.Collections.Generic.IEnumerator<TResult>.Current {
                    [System.Diagnostics.DebuggerHidden]
                    get {
                        return current;
                    }
                }
                [System.Diagnostics.DebuggerHidden]
                void System.Collections.IEnumerator.Reset() {
                    throw new System.NotSupportedException();
                }
                object System.Collections.IEnumerator.Current {
                    [System.Diagnostics.DebuggerHidden]
                    get {
                        return current;
                    }
                }
            }
        }
        private sealed partial class GroupJoinQuery<h, T3> : JoinEnumerableBase<T, System.Collections.Generic.IEnumerable<h>, T3> {
            /// <summary>
            /// Index whose groups are attached to the left items. Groups are found through its
            /// nodes, either by key lookup or by node pairing.
            /// </summary>
            private readonly SearchIndex<h>.IndexBase<TKey> rightSource;
            /// <summary>
            /// Lazy sequence built by NodePairsAscending on first use and reused by later
            /// GetEnumerator calls. Because it comes from an iterator method, each enumeration
            /// walks the node pairs again, using the ordering read when it was built.
            /// </summary>
            private System.Collections.Generic.IEnumerable<T3> ascendingCache;
            /// <summary>
            /// Same as ascendingCache, but for the NodePairsDescending path.
            /// </summary>
            private System.Collections.Generic.IEnumerable<T3> descendingCache;
            public GroupJoinQuery(SearchIndex<T>.IndexBase<TKey> left, SearchIndex<h>.IndexBase<TKey> right, JoinSpecification<T, System.Collections.Generic.IEnumerable<h>, T3> spec) : base(left, spec) {
                rightSource = right;
            }
            /// <summary>
            /// Chooses a strategy from the sizes of the two indexes. Each left item yields one
            /// result, and items without a match get an empty group.
            /// </summary>
            public override System.Collections.Generic.IEnumerator<T3> GetEnumerator() {
                // An empty left index gives no results, even when the right index has items.
                if (owner.Count == 0) {
                    return EmptyEnumerator<T3>.Instance;
                }
                // A left Count of 1 uses only the left root node. EnumerateMatched handles a right
                // Count of 1; otherwise EnumerateLeft looks the root key up in the right index.
                if (owner.Count == 1) {
                    if (rightSource.Count == 1) {
                        return this.EnumerateMatched();
                    }
                    return this.EnumerateLeft();
                }
                JoinSpecification<T, System.Collections.Generic.IEnumerable<h>, T3> spec;
                // A right Count of 1 with a larger left index: walk the left nodes in the
                // specification's ordering and attach the right root's group only where the keys
                // match.
                if (rightSource.Count == 1) {
                    spec = joinSpec;
                    return this.EnumerateOrdered(spec.Ordering);
                }
                // Equal item and node counts use owner.Union, and any other sizes use
                // owner.LeftOuterJoin; both feed EnumerateNodePairs. The flag passed is true for
                // every ordering except Descending.
                if (owner.Count == rightSource.Count && owner.NodeCount == rightSource.NodeCount) {
                    // Built only once; later calls reuse the sequence and the ordering read at
                    // that first call.
                    if (ascendingCache == null) {
                        spec = joinSpec;
                        ascendingCache = this.NodePairsAscending(!(spec.Ordering == C1.LiveLinq.Order.Descending));
                    }
                    return ascendingCache.GetEnumerator();
                }
                if (descendingCache == null) {
                    spec = joinSpec;
                    descendingCache = this.NodePairsDescending(!(spec.Ordering == C1.LiveLinq.Order.Descending));
                }
                return descendingCache.GetEnumerator();
            }
            /// <summary>
            /// Left items are keyed by the left index's own key function.
            /// </summary>
            public override C1.LiveLinq.Expressions.Function<T, TKey> OuterKeySelector {
                get {
                    return owner.definition2.KeyFunctionObject;
                }
            }
            /// <summary>
            /// No key function is given for the group side, because groups are matched through node
            /// keys.
            /// </summary>
            public override C1.LiveLinq.Expressions.Function<System.Collections.Generic.IEnumerable<h>, TKey> InnerKeySelector {
                get {
                    return null;
                }
            }
            /// <summary>
            /// Returns a FirstMatchEnumerator that starts at state 0 and is bound to this query.
            /// </summary>
            private System.Collections.Generic.IEnumerator<T3> EnumerateMatched() {
                SearchIndex<T>.IndexBase<TKey>.GroupJoinQuery<h, T3>.FirstMatchEnumerator enumerator = new SearchIndex<T>.IndexBase<TKey>.GroupJoinQuery<h, T3>.FirstMatchEnumerator(0);
                enumerator.owner = this;
                return enumerator;
            }
            /// <summary>
            /// Iterator method, so nothing runs until the first MoveNext. It looks up the right
            /// node for the left root's key once, then pairs every left item with that group.
            /// </summary>
            private System.Collections.Generic.IEnumerator<T3> EnumerateLeft() {
                IndexNode left = (object)owner.Root2 as IndexNode;
                System.Collections.Generic.IEnumerable<h> matchedRight = null;
                // A null left key leaves matchedRight null, and SelectResult then passes an empty
                // group.
                if ((object)left.Key != null) {
                    SearchIndex<h>.IndexBase<TKey>.IndexNode right = (object)rightSource.FindNode(left.Key) as SearchIndex<h>.IndexBase<TKey>.IndexNode;
                    if (right != null) {
                        matchedRight = right;
                        // With several left items the same group goes into several results, so it
                        // is passed through CacheIfQuery first.
                        if (left.ItemCount > 1) {
                            matchedRight = C1.LiveLinq.Sequence.CacheIfQuery<h>(matchedRight);
                        }
                    }
                }
                // A single left item is read directly, without an enumerator.
                if (left.ItemCount == 1) {
                    yield return SelectResult(left.GetSingleItem(), matchedRight);
                } else {
                    foreach (T item in left) {
                        yield return SelectResult(item, matchedRight);
                    }
                }
            }
            /// <summary>
            /// Visits every left node in the given order. A node's items receive the right root's
            /// group only when the node key compares equal to the right root key and is not null.
            /// For left keys A, B and C with right root key B, items under A and C get empty
            /// groups, and items under B share the right group.
            /// </summary>
            private System.Collections.Generic.IEnumerator<T3> EnumerateOrdered(C1.LiveLinq.Order order) {
                SearchIndex<h>.IndexBase<TKey>.IndexNode rightHead = (object)rightSource.Root2 as SearchIndex<h>.IndexBase<TKey>.IndexNode;
                foreach (C1.LiveLinq.DataStructures.RBNodeBase<TKey> node in owner.NodesInOrder(order)) {
                    IndexNode left = (IndexNode)(object)node;
                    System.Collections.Generic.IEnumerable<h> matchedRight = null;
                    // Compare runs before the null test, so the comparer is also called with a
                    // null left key.
                    if (owner.Comparer.Compare(left.Key, rightHead.Key) == 0 && (object)left.Key != null) {
                        matchedRight = rightHead;
                        if (left.ItemCount > 1) {
                            matchedRight = C1.LiveLinq.Sequence.CacheIfQuery<h>(matchedRight);
                        }
                    }
                    if (left.ItemCount == 1) {
                        yield return SelectResult(left.GetSingleItem(), matchedRight);
                    } else {
                        foreach (T item in left) {
                            yield return SelectResult(item, matchedRight);
                        }
                    }
                }
            }
            /// <summary>
            /// Turns node pairs into results: each item of a pair's left node gives one result,
            /// with the pair's right node as its group. Being static, it builds results only
            /// through resultSelector.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<T3> EnumerateNodePairs(System.Collections.Generic.IEnumerable<RedBlackTree2<TKey>.NodePair> nodePairs, System.Func<T, System.Collections.Generic.IEnumerable<h>, T3> resultSelector) {
                foreach (RedBlackTree2<TKey>.NodePair pair in nodePairs) {
                    IndexNode left = (object)pair.Left as IndexNode;
                    System.Collections.Generic.IEnumerable<h> rightValues = null;
                    // A null Right means the right index has no node with that key; the null later
                    // becomes an empty group.
                    if (pair.Right != null) {
                        rightValues = (object)pair.Right as SearchIndex<h>.IndexBase<TKey>.IndexNode;
                        if (left.ItemCount > 1) {
                            rightValues = C1.LiveLinq.Sequence.CacheIfQuery<h>(rightValues);
                        }
                    }
                    if (left.ItemCount == 1) {
                        yield return resultSelector.Invoke(left.GetSingleItem(), rightValues);
                    } else {
                        foreach (T item in left) {
                            yield return resultSelector.Invoke(item, rightValues);
                        }
                    }
                }
            }
            /// <summary>
            /// Uses owner.Union(rightSource, ascending) as the pair source. It is reached only when
            /// both indexes report equal Count and NodeCount.
            /// </summary>
            private System.Collections.Generic.IEnumerable<T3> NodePairsAscending(bool ascending) {
                return SearchIndex<T>.IndexBase<TKey>.GroupJoinQuery<h, T3>.EnumerateNodePairs(owner.Union(rightSource, ascending), new System.Func<T, System.Collections.Generic.IEnumerable<h>, T3>(this.SelectResult));
            }
            /// <summary>
            /// Uses owner.LeftOuterJoin(rightSource, ascending) as the pair source. It is reached
            /// when the counts or node counts differ.
            /// </summary>
            private System.Collections.Generic.IEnumerable<T3> NodePairsDescending(bool ascending) {
                return SearchIndex<T>.IndexBase<TKey>.GroupJoinQuery<h, T3>.EnumerateNodePairs(owner.LeftOuterJoin(rightSource, ascending), new System.Func<T, System.Collections.Generic.IEnumerable<h>, T3>(this.SelectResult));
            }
            /// <summary>
            /// Swaps a null group for Enumerable.Empty, so the base selector never receives null
            /// and every left item has a group.
            /// </summary>
            protected override T3 SelectResult(T left, System.Collections.Generic.IEnumerable<h> right) {
                return base.SelectResult(left, right ?? System.Linq.Enumerable.Empty<h>());
            }
            internal sealed partial class FirstMatchEnumerator : System.Collections.Generic.IEnumerator<T3>, System.IDisposable, System.Collections.IEnumerator {
                private int state;
                private T3 current;
                /// <summary>
                /// Query whose SelectResult and indexes this enumerator uses. EnumerateMatched
                /// assigns it right after construction.
                /// </summary>
                public SearchIndex<T>.IndexBase<TKey>.GroupJoinQuery<h, T3> owner;
                private System.Collections.Generic.IEnumerable<h> innerSource;
                private System.Collections.Generic.IEnumerator<T> leftEnumerator;
                [System.Diagnostics.DebuggerHidden]
                public FirstMatchEnumerator(int initialState) {
                    // EnumerateMatched passes 0 here.
                    state = initialState;
                }
                [System.Diagnostics.DebuggerHidden]
                void System.IDisposable.Dispose() {
                    // Only states -3 and 2 lead to DisposeOuter; in every other state Dispose does
                    // nothing.
                    int currentState = state;
                    if (currentState == -3 || currentState == 2) {
                        DisposeOuter();
                    }
                    return;
                }
            }
        }
    }
}
