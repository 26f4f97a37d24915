/*
 * Exposes a live query result as a read-only typed list of T on top of a root operator
 * (ViewImpl<T>) and its front end, whose row collection holds ViewRow objects wrapping the items.
 * Row-level events from that collection are re-raised in terms of T: the handlers are attached
 * lazily, the first time someone subscribes to Changed, and a row Replace is split into a Remove
 * followed by an Add. The LINQ-style operators validate their arguments, call ExpectLoaded, pick
 * an operator class (often by RootOp.OrderForNewOperators) and return that operator's Wrapper as
 * the new view. AttachView stores dependent views in RootOp.UserAttachedObjects under a key, so
 * later calls with the same key get the same view back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews.Transformation;
using C1.LiveLinq.Utils;

namespace C1.LiveLinq.LiveViews
{
    /// <summary>
    /// Generic view whose members mostly delegate to RootOp, FrontEnd or the typed row collection;
    /// mutation through IList&lt;T&gt; is limited to removal and clearing, while Add, Insert and
    /// the indexer setter throw.
    /// </summary>
    [DebuggerDisplay("Count={Count}")]
    [DebuggerTypeProxy(typeof(ViewDebugProxy))]
    public class View<T> : View, IList<T>, ICollection<T>, IEnumerable<T>, IEnumerable, IObservableSource<T>, IBatchUpdate, Indexing.IIndexedSource<T>
    {
        #region Fields

        /// <summary>
        /// Set once AttachRowHandlers has hooked the row collection's events, so later calls do not
        /// subscribe a second time; nothing in this class clears it.
        /// </summary>
        bool isSubscribed;
        /// <summary>
        /// Delegate list behind the Changed event; OnRowsChanged reads it to forward translated row
        /// changes.
        /// </summary>
        EventHandler<SourceChangeEventArgs<T>> changedHandler;
        /// <summary>
        /// Created by the first GetGroupDescriptions call and reused by every later call.
        /// </summary>
        GroupedView<T> groupDescriptionCache;

        #endregion Fields

        [EditorBrowsable(EditorBrowsableState.Never)]
        public View(ViewImpl<T> rootOp)
            : base(rootOp)
        {
        }

        #region Methods

        /// <summary>
        /// Subscribes this view to its row collection's Changed, CollectionChanged and
        /// PropertyChanged events, at most once per instance; the Changed add accessor calls it
        /// with false.
        /// </summary>
        internal override void AttachRowHandlers(bool listenToPropertyChanged)
        {
            // Listening to property changes needs loaded rows, so ExpectLoaded runs first in that
            // case only.
            if (listenToPropertyChanged)
                ExpectLoaded();

            if (!isSubscribed)
            {
                RowCollection._rows.Changed += OnRowsChanged;
                RowCollection._rows.CollectionChanged += OnRowsCollectionChanged;
                // Property changes are re-raised with this view as the sender instead of the inner
                // row collection.
                RowCollection._rows.PropertyChanged += (_, e) => _propertyChanged(this, e);
                isSubscribed = true;
            }
        }

        /// <summary>
        /// Reset maps to the shared Reset instance, which carries no item; every other change
        /// unwraps the row's ValueInternal as T and keeps the change type and ordinal.
        /// </summary>
        private static SourceChangeEventArgs<T> ToItemChangeArgs(SourceChangeEventArgs<ViewRow> e)
        {
            switch (e.ChangeType)
            {
                case SourceChangeType.Reset:
                    return SourceChangeEventArgs<T>.Reset;
                default:
                    return new SourceChangeEventArgs<T>((T)e.Item.ValueInternal, e.ChangeType, e.Ordinal);
            }
        }

        /// <summary>
        /// Translates one row change into item changes for Changed subscribers and, after a reset,
        /// fixes the current position.
        /// </summary>
        private void OnRowsChanged(object sender, SourceChangeEventArgs<ViewRow> e)
        {
            // Copied to a local so that an unsubscribe between the null check and the call cannot
            // leave a null delegate to invoke.
            var handler = changedHandler;
            if (handler != null)
            {
                var changeToModify = e as RowChange<T>.RowChangeEventArgs<ViewRow>;
                // A Replace becomes two events at the same ordinal: for a replace at ordinal 3,
                // listeners see Remove of the old item (AlternativeItem) at 3, then Add of the new
                // row item at 3.
                if (changeToModify != null && changeToModify.ChangeInfo.Type == RowChangeType.Replace)
                {
                    handler(this, new SourceChangeEventArgs<T>(changeToModify.ChangeInfo.AlternativeItem, SourceChangeType.Remove, e.Ordinal));
                    handler(this, new SourceChangeEventArgs<T>(changeToModify.ChangeInfo.Row.Item, SourceChangeType.Add, e.Ordinal));
                }
                else
                {
                    handler(this, ToItemChangeArgs(e));
                }
            }
            
            // Runs whether or not anyone subscribed to Changed, so the current position stays
            // valid after a reset even without listeners.
            if (e.ChangeType == SourceChangeType.Reset && MoveToFirstOnReset)
            {
                EnsureCurrentIsValid();
            }
        }

        /// <summary>
        /// Rebuilds NotifyCollectionChanged arguments with item values in place of ViewRow objects
        /// before raising them from this view.
        /// </summary>
        private void OnRowsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            var handler = collectionChangedHandler;
            if (handler == null) return;

            // Make sure events are expressed in terms of T, not ViewRow!
            System.Func<System.Collections.IList, object> selectItems = rows => ((ViewRow)rows[0]).Value;
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    e = new System.Collections.Specialized.NotifyCollectionChangedEventArgs(e.Action, selectItems(e.NewItems), e.NewStartingIndex);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    e = new System.Collections.Specialized.NotifyCollectionChangedEventArgs(e.Action, selectItems(e.OldItems), e.OldStartingIndex);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                    e = new System.Collections.Specialized.NotifyCollectionChangedEventArgs(e.Action, selectItems(e.NewItems), selectItems(e.OldItems), e.NewStartingIndex);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                    // The Move constructor takes the new index before the old one, matching the
                    // order of the original arguments.
                    e = new System.Collections.Specialized.NotifyCollectionChangedEventArgs(e.Action, selectItems(e.NewItems), e.NewStartingIndex, e.OldStartingIndex);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    // Reset carries no items, so the original arguments pass through unchanged.
                    break;
            }
            handler(this, e);
        }

        /// <summary>
        /// Adapts the typed Changed event to an untyped callback; disposing the result removes that
        /// subscription, and subscribing triggers AttachRowHandlers like any Changed subscriber.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override System.IDisposable Bind(System.Action<SourceChangeEventArgs<object>> handler)
        {
            EventHandler<SourceChangeEventArgs<T>> onChanged =
                (s, e) => handler(new SourceChangeEventArgs<object>(e.Item, e.ChangeType, e.Ordinal));
            Changed += onChanged;
            return Disposable.Create(() => { Changed -= onChanged; });
        }
        #endregion Methods

        #region Indexing

        /// <summary>
        /// Index collection kept by the front end; reading it requires the view to be loaded.
        /// </summary>
        public Indexing.IndexCollection<T> Indexes
        {
            get
            {
                ExpectLoaded();
                return FrontEnd.ItemIndexes;
            }
        }

        /// <summary>
        /// Returns the same collection as the public Indexes property, through the indexed-source
        /// interface.
        /// </summary>
        Indexing.ScannerCollection<T> Indexing.IIndexedSource<T>.Indexes
        {
            get { return Indexes; }
        }

        #endregion

        #region IList<T> members

        /// <summary>
        /// Typed view of the base Rows property; the cast holds as long as Rows comes from the
        /// front end's typed row collection.
        /// </summary>
        internal ViewRowCollection<T> RowCollection
        {
            get { return (ViewRowCollection<T>)Rows; }
        }

        /// <summary>
        /// Row collection of the front end; RowCollection casts Rows to the typed collection.
        /// </summary>
        internal override ViewRowCollection GetRowCollection()
        {
            return FrontEnd.RowCollection;
        }

        /// <summary>
        /// Lazy cast over the row collection, re-enumerated on every use; Contains, CopyTo, IndexOf
        /// and removal all scan through it.
        /// </summary>
        internal IEnumerable<ViewRow<T>> TypedRows
        {
            get { return RowCollection.Cast<ViewRow<T>>(); }
        }

        /// <summary>
        /// Builds a new typed row collection over the current front end; it is virtual so derived
        /// views can supply their own collection type.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual ViewRowCollection<T> CreateRowCollection()
        {
            return new ViewRowCollection<T>(FrontEnd);
        }

        /// <summary>
        /// Base root operator cast to its typed form; FrontEnd and all the operator builders below
        /// go through it.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new ViewImpl<T> RootOp
        {
            get { return (ViewImpl<T>)base.RootOp; }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new ViewFrontEnd<T> FrontEnd
        {
            get
            {
                return RootOp.FrontEnd;
            }
        }

        /// <summary>
        /// Deferred iterator: items are read from the rows in row order only while the caller
        /// enumerates.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            foreach (var row in TypedRows)
                yield return row.Item;
        }

        /// <summary>
        /// Items enter the view only through its source operators, so adding directly is rejected.
        /// </summary>
        void ICollection<T>.Add(T item)
        {
            throw CreateNotSupportedException();
        }

        /// <summary>
        /// Linear scan comparing each row's value with ValueEquals; it stops at the first match and
        /// returns false for an empty view.
        /// </summary>
        public bool Contains(T item)
        {
            foreach (var row in TypedRows)
                if (row.ValueEquals(item))
                    return true;
            return false;
        }

        /// <summary>
        /// Arguments are checked against Count before writing; with Count 3 and arrayIndex 2 the
        /// items land in array[2], array[3] and array[4], and an empty view writes nothing.
        /// </summary>
        void ICollection<T>.CopyTo(T[] array, int arrayIndex)
        {
            CollectionExtensions.CheckCopyToArgs(array, arrayIndex, Count);
            if (Count == 0) return;
            foreach (var row in TypedRows)
                array[arrayIndex++] = row.Item;
        }

        bool ICollection<T>.Remove(T item)
        {
            return RemoveItem(item);
        }

        /// <summary>
        /// Removes only the first row whose value matches; returns false when no row matches,
        /// otherwise whatever the row collection's Remove reports.
        /// </summary>
        bool RemoveItem(T item)
        {
            ViewRow existingFirstRow = LiveViewExtensions.FindRow(TypedRows, item);
            return existingFirstRow == null ? false : RowCollection.Remove(existingFirstRow);
        }

        /// <summary>
        /// Delegates to the non-generic IList.Clear implementation of the base view.
        /// </summary>
        void ICollection<T>.Clear()
        {
            ((IList)this).Clear();
        }

        void IList<T>.Insert(int index, T item)
        {
            throw CreateNotSupportedException();
        }

        /// <summary>
        /// Read-only positional access; the row's ValueInternal is cast to T.
        /// </summary>
        public T this[int ordinal]
        {
            get { return (T)RowCollection[ordinal].ValueInternal; }
        }

        T IList<T>.this[int index]
        {
            get { return this[index]; }
            set
            {
                throw CreateNotSupportedException();
            }
        }

        /// <summary>
        /// Returns the index reported by FindRowIndexed for the first matching row, in a linear
        /// scan of the rows.
        /// </summary>
        public int IndexOf(T item)
        {
            int index;
            LiveViewExtensions.FindRowIndexed(TypedRows, item, out index);
            return index;
        }

        /// <summary>
        /// Delegates to the non-generic IList.RemoveAt of the base view.
        /// </summary>
        void IList<T>.RemoveAt(int index)
        {
            ((IList)this).RemoveAt(index);
        }

        #endregion IList<T> members

        #region IObservable<T> members

        /// <summary>
        /// Row collection seen as an observable source of rows; the deleted-state and item-ordinal
        /// members below delegate to it.
        /// </summary>
        private IObservableSource<ViewRow> SourceRows
        {
            get { return RowCollection; }
        }

        bool IObservableSource<T>.IsDeletedStateAvailable
        {
            get { return SourceRows.IsDeletedStateAvailable; }
        }

        /// <summary>
        /// Fires whenever the content of the view changes.
        /// </summary>
        public event EventHandler<SourceChangeEventArgs<T>> Changed
        {
            // Synchronized locks on this instance, so adds and removes from different threads are
            // serialized.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                // Row handlers are attached before the handler is stored, so the first subscriber
                // already receives the next row change; they stay attached after the last handler
                // is removed.
                AttachRowHandlers(false);
                ProcessSubscriptionChange(value, true);
                changedHandler += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                // Removal reverses the add order: the handler is dropped first, then the
                // subscription change is reported.
                changedHandler -= value;
                ProcessSubscriptionChange(value, false);
            }
        }

        void IObservableSource<T>.EnableItemOrdinals()
        {
            EnableItemOrdinals();
        }

        /// <summary>
        /// Ordinal support lives in the row collection, so enabling it here is forwarded there.
        /// </summary>
        internal override void EnableItemOrdinals()
        {
            SourceRows.EnableItemOrdinals();
        }

        bool IObservableSource<T>.SupportsItemOrdinals
        {
            get { return SourceRows.SupportsItemOrdinals; }
        }

        /// <summary>
        /// New items are produced by the root operator's CreateNewItem function.
        /// </summary>
        Func<T> IObservableSource<T>.CreateNew { get { return RootOp.CreateNewItem; } }

        #endregion IObservable<T> members

        #region Transforms

        /// <summary>
        /// Argument describing this view's root operator as an input to a new operator.
        /// </summary>
        internal ViewArgument<T> CreateArgument()
        {
            return RootOp.ToArg();
        }

        /// <summary>
        /// Unary-operator arguments built by the root operator; Select, Where, OrderBy and GroupBy
        /// pass them to the view they build.
        /// </summary>
        internal UnaryViewArguments<T> MakeUnaryViewArgs()
        {
            return RootOp.MakeUnaryViewArgs();
        }

        /// <summary>
        /// Pairs this view with a second operator; the pair is an update target when either side is
        /// one.
        /// </summary>
        private ViewArgumentPair<T, to> CreateOperatorArguments<to>(ViewImpl<to> inner)
        {
            return new ViewArgumentPair<T, to>
            {
                Arg1 = CreateArgument(),
                Arg2 = inner.ToArg(),
                UpdateTarget = IsUpdateTarget || inner.IsUpdateTarget
            };
        }

        /// <summary>
        /// Builds the join spec from two key selectors; the sides may not both be update targets,
        /// and isReplaceable uses XOR, so it is true only when exactly one side is (outer true,
        /// inner false gives true; both false gives false).
        /// </summary>
        private JoinSpec<T, to, tRes> CreateBinaryArguments
            <to, tRes>(System.Linq.Expressions.Expression<Func<T, tRes>> oper, ViewImpl<to> inner, System.Linq.Expressions.Expression<Func<to, tRes>> inneroper)
        {
            if (IsUpdateTarget && inner.IsUpdateTarget)
                throw new InvalidOperationException(EMLiveViews.BinaryView_BothArgumentsAreUpdateTargets);
            var ret = new JoinSpec<T, to, tRes>
                          {
                              outerSide = new FunctionArgument<T, tRes>(RootOp, oper.ToFunc()),
                              innerSide = new FunctionArgument<to, tRes>(inner, inneroper.ToFunc()),
                              isReplaceable = IsUpdateTarget ^ inner.IsUpdateTarget
                          };
            return ret;
        }

        /// <summary>
        /// Wraps a compiled selector together with the root operator's result info for the unary
        /// operator views.
        /// </summary>
        private UnaryTransformation<T, tRes> CreateUnaryTransformation<tRes>(System.Linq.Expressions.Expression<Func<T, tRes>> oper)
        {
            return new UnaryTransformation<T, tRes>(oper.ToFunc(), RootOp.ResultInfo, true);
        }

        private BinaryTransformation<T, to, tRes> CreateBinaryTransformation<to, tRes>(
            System.Linq.Expressions.Expression<Func<T, to, tRes>> oper, ViewImpl<to> inner)
        {
            // The inner operator may be null, as for SelectMany with a collection selector that
            // depends on its parameter; the transformation then gets no inner result info.
            IViewResultInfo innerResultInfo = (inner == null) ? null : inner.ResultInfo;
            return new BinaryTransformation<T, to, tRes>(oper.ToFunc(), RootOp.ResultInfo, innerResultInfo);
        }

        /// <summary>
        /// Projects each item; a non-preserved order yields an unordered SetView2, any other order
        /// a ListView that keeps that order.
        /// </summary>
        public View<TResult> Select<TResult>(System.Linq.Expressions.Expression<Func<T, TResult>> selector)
        {
            Argument.NotNull(selector, "selector");
            // An identity selector such as x => x implies TResult is T, so this view itself is
            // returned and no operator is created; this path also skips ExpectLoaded.
            if ((object)selector.Parameters[0] == (object)selector.Body) return (object)this as View<TResult>;

            ExpectLoaded();
            return RootOp.OrderForNewOperators == ViewOrder.NotPreserved
                ? new SetView2<T, TResult>(MakeUnaryViewArgs(), CreateUnaryTransformation(selector)).Wrapper
                : new ListView<T, TResult>(MakeUnaryViewArgs(), CreateUnaryTransformation(selector), RootOp.OrderForNewOperators).Wrapper;
        }

        /// <summary>
        /// Filters items, choosing the operator by the order new operators must keep: a list
        /// selection for Preserved, an ordered selection for PartiallyPreserved, a set selection
        /// for NotPreserved.
        /// </summary>
        public View<T> Where(System.Linq.Expressions.Expression<Func<T, bool>> predicate)
        {
            Argument.NotNull(predicate, "predicate");
            ExpectLoaded();

            var order = RootOp.OrderForNewOperators;
            ViewImpl<T> ret;
            switch (order)
            {
                case ViewOrder.Preserved:
                    ret = new ListSelectionView<T>(MakeUnaryViewArgs(), predicate.ToFunc(), true);
                    break;
                case ViewOrder.PartiallyPreserved:
                    // Inside this case the comparison is always true.
                    ret = new OrderedSelectionView<T>(MakeUnaryViewArgs(), predicate.ToFunc(), order == ViewOrder.PartiallyPreserved);
                    break;
                case ViewOrder.NotPreserved:
                    ret = new Selection.SelectionSetView<T>(MakeUnaryViewArgs(), predicate.ToFunc());
                    break;
                default:
                    Ensure.Fail();
                    return null;//unreachable
            }
            return ret.Wrapper;
        }

        /// <summary>
        /// Inner join on equal keys: the inner source is converted to an operator, the key
        /// selectors go into the join spec and the result selector into a binary transformation.
        /// </summary>
        public View<TResult> Join<TInner, TKey, TResult>(
             IObservableSource<TInner> inner,
             System.Linq.Expressions.Expression<Func<T, TKey>> outerKeySelector,
             System.Linq.Expressions.Expression<Func<TInner, TKey>> innerKeySelector,
             System.Linq.Expressions.Expression<Func<T, TInner, TResult>> resultSelector)
        {
            Argument.NotNull(inner, "inner");
            Argument.NotNull(outerKeySelector, "outerKeySelector");
            Argument.NotNull(innerKeySelector, "innerKeySelector");
            Argument.NotNull(resultSelector, "resultSelector");

            ExpectLoaded();

            ViewImpl<TInner> innerImpl = LiveViewExtensions.ToViewImpl(inner);
            var view = new JoinView<T, TInner, TKey, TResult>(CreateBinaryArguments(outerKeySelector, innerImpl, innerKeySelector),
                                                              CreateBinaryTransformation(resultSelector, innerImpl));
            return view.Wrapper;
        }

        /// <summary>
        /// Group join: each outer item is combined through the result selector with a GroupView of
        /// the inner items that share its key, evaluated by a SetView3 operator.
        /// </summary>
        public View<TResult> GroupJoin<TInner, TKey, TResult>(
             IObservableSource<TInner> inner,
             System.Linq.Expressions.Expression<Func<T, TKey>> outerKeySelector,
             System.Linq.Expressions.Expression<Func<TInner, TKey>> innerKeySelector,
             System.Linq.Expressions.Expression<Func<T, GroupView<TKey, TInner>, TResult>> resultSelector)
        {
            Argument.NotNull(inner, "inner");
            Argument.NotNull(outerKeySelector, "outerKeySelector");
            Argument.NotNull(innerKeySelector, "innerKeySelector");
            Argument.NotNull(resultSelector, "resultSelector");

            ExpectLoaded();

            ViewImpl<TInner> innerImpl = LiveViewExtensions.ToViewImpl(inner);
            var view = new SetView3<T, TInner, TKey, TResult>(
                CreateBinaryArguments(outerKeySelector, innerImpl, innerKeySelector),
                new GroupJoinView<T, TInner, TKey, TResult>.GroupJoinTransformation(
                    resultSelector.ToFunc(), RootOp.ResultInfo, innerImpl.ResultInfo));
            return view.Wrapper;
        }

        public OrderedView<T> OrderBy<TKey>(System.Linq.Expressions.Expression<Func<T, TKey>> keySelector)
        {
            return OrderByInternal(keySelector, true);
        }

        public OrderedView<T> OrderByDescending<TKey>(System.Linq.Expressions.Expression<Func<T, TKey>> keySelector)
        {
            return OrderByInternal(keySelector, false);
        }

        /// <summary>
        /// Both OrderBy and OrderByDescending build a SortedView whose comparer applies the
        /// compiled key selector; the ascending flag picks the direction.
        /// </summary>
        internal OrderedView<T> OrderByInternal<TKey>(System.Linq.Expressions.Expression<Func<T, TKey>> keySelector, bool ascending)
        {
            Argument.NotNull(keySelector, "keySelector");
            ExpectLoaded();
            var ret = new SortedView<T>(MakeUnaryViewArgs(), new KeyOrderComparer<T, TKey>(keySelector.ToFunc(), ascending));
            return ret.Wrapper;
        }

        /// <summary>
        /// Groups items by key with the identity transformation, so each group holds the original
        /// items.
        /// </summary>
        public View<GroupView<TKey, T>> GroupBy<TKey>(System.Linq.Expressions.Expression<Func<T, TKey>> keySelector)
        {
            Argument.NotNull(keySelector, "keySelector");
            ExpectLoaded();

            var x = IdentityTransformations<T>.Instance;
            var ret = new ListGroupView<T, TKey, T>(MakeUnaryViewArgs(), keySelector.ToFunc(), x);
            return ret.Wrapper;
        }

        /// <summary>
        /// Groups by key, storing in each group the element selector's result instead of the
        /// original item.
        /// </summary>
        public View<GroupView<TKey, TElement>> GroupBy<TKey, TElement>(System.Linq.Expressions.Expression<Func<T, TKey>> keySelector,
            System.Linq.Expressions.Expression<Func<T, TElement>> elementSelector)
        {
            Argument.NotNull(keySelector, "keySelector");
            Argument.NotNull(elementSelector, "elementSelector");
            ExpectLoaded();

            var ret = new ListGroupView<T, TKey, TElement>(MakeUnaryViewArgs(), keySelector.ToFunc(),
                                                              CreateUnaryTransformation(elementSelector));
            return ret.Wrapper;
        }

        /// <summary>
        /// Rewrites the two-parameter result selector into a lambda over a GroupView, then groups
        /// and projects with Select; keySelector and elementSelector are checked by the inner
        /// GroupBy call, after the rewrite.
        /// </summary>
        public View<TResult> GroupBy<TKey, TElement, TResult>(System.Linq.Expressions.Expression<Func<T, TKey>> keySelector,
                                                              System.Linq.Expressions.Expression<Func<T, TElement>> elementSelector,
                                                              System.Linq.Expressions.Expression<Func<TKey, IEnumerable<TElement>, TResult>> resultSelector)
        {
            Argument.NotNull(resultSelector, "resultSelector");

            var g = System.Linq.Expressions.Expression.Parameter(typeof(GroupView<TKey, TElement>), "g");
            var key = System.Linq.Expressions.Expression.Property(g, "Key");
            var items = System.Linq.Expressions.Expression.Convert(g, typeof(IEnumerable<TElement>));
            // Parameter 0 becomes g.Key and parameter 1 becomes g converted to
            // IEnumerable<TElement>; for example (k, items) => items.Count() turns into g =>
            // ((IEnumerable<TElement>)g).Count().
            var transform = Lambda.Function<GroupView<TKey, TElement>, TResult>(
                resultSelector.Body.Replace(x =>
                    x == resultSelector.Parameters[0] ? (System.Linq.Expressions.Expression)key
                    : x == resultSelector.Parameters[1] ? items
                    : ExpressionExtensions.Nothing),
                g);

            return GroupBy(keySelector, elementSelector).Select(transform);
        }

        /// <summary>
        /// Flattens per-item collections: when the collection selector reads its parameter it is
        /// evaluated per item by a SetExpansionView; otherwise its body is evaluated once here and
        /// that fixed source becomes the second input of a SetView.
        /// </summary>
        public View<TResult> SelectMany<TCollection, TResult>(
            System.Linq.Expressions.Expression<Func<T, IObservableSource<TCollection>>> collectionSelector,
            System.Linq.Expressions.Expression<Func<T, TCollection, TResult>> resultSelector)
        {
            Argument.NotNull(collectionSelector, "collectionSelector");
            Argument.NotNull(resultSelector, "resultSelector");

            ExpectLoaded();

            ViewImpl<TResult> view;
            if (collectionSelector.IsDependentOnParameters())
            {
                // No inner operator exists here, so the transformation is built with a null inner
                // side.
                var bta = CreateBinaryTransformation(resultSelector, null);
                view = new SetExpansionView<T, TCollection, TResult>(
                    MakeUnaryViewArgs(), collectionSelector.ToFunc(), bta);
            }
            else
            {
                var innerOp = LiveViewExtensions.ToViewImpl(collectionSelector.Body.Eval<IObservableSource<TCollection>>());
                var bta = CreateBinaryTransformation(resultSelector, innerOp);
                view = new SetView<T, TCollection, TResult>(CreateOperatorArguments(innerOp), bta);
            }
            return view.Wrapper;
        }

        /// <summary>
        /// Same two paths as the overload above, but each collection element is itself the result,
        /// so the transformation is SecondValueView's shared instance.
        /// </summary>
        public View<TResult> SelectMany<TResult>(
            System.Linq.Expressions.Expression<Func<T, IObservableSource<TResult>>> selector)
        {
            Argument.NotNull(selector, "selector");

            ExpectLoaded();

            ViewImpl<TResult> view;
            var id = SecondValueView<T, TResult>.Instance;
            if (selector.IsDependentOnParameters())
            {
                view = new SetExpansionView<T, TResult, TResult>(MakeUnaryViewArgs(), selector.ToFunc(), id);
            }
            else
            {
                var innerOp = LiveViewExtensions.ToViewImpl(selector.Body.Eval<IObservableSource<TResult>>());
                view = new SetView<T, TResult, TResult>(CreateOperatorArguments(innerOp), id);
            }
            return view.Wrapper;
        }

        /// <summary>
        /// Appends the second source converted with AsLive(ViewOrder.Preserved); if either side
        /// does not preserve order an unordered SetConcatView is built, otherwise an ordered
        /// ListConcatView.
        /// </summary>
        public View<T> Concat(IObservableSource<T> second)
        {
            Argument.NotNull(second, "second");
            ExpectLoaded();
            var secondView = second.AsLive(ViewOrder.Preserved);
            return RootOp.OrderForNewOperators == ViewOrder.NotPreserved
                    || secondView.RootOp.OrderForNewOperators == ViewOrder.NotPreserved
                ? new SetConcatView<T>(CreateOperatorArguments(secondView.RootOp)).Wrapper
                : new ListConcatView<T>(CreateOperatorArguments(secondView.RootOp)).Wrapper;
        }

        /// <summary>
        /// Union always builds a DistinctUnionView, whatever the order of either side.
        /// </summary>
        public View<T> Union(IObservableSource<T> second)
        {
            Argument.NotNull(second, "second");
            ExpectLoaded();
            var secondView = second.AsLive(ViewOrder.Preserved);
            return new DistinctUnionView<T>(CreateOperatorArguments(secondView.RootOp)).Wrapper;
        }

        /// <summary>
        /// Attaches another view to this one. Only one such additional view can be attached to a
        /// particular view instance (see <see cref="AttachView{TResult}(object, Func{View{T}, View{TResult}})"/>
        /// for multiple lookups).
        /// </summary>
        /// <typeparam name="TResult">The type of rows in the returned view.</typeparam>
        /// <param name="selector">Delegate that takes this instance and returns the additional view.</param>
        /// <returns>The view created by the passed-in function.</returns>
        public View<TResult> AttachView<TResult>(Func<View<T>, View<TResult>> selector)
        {
            // Uses the shared singleton key, which cannot sit beside any keyed attachment.
            return AttachView(ViewImpl._singletonAttachedObjectKey, selector);
        }

        /// <summary>
        /// Attaches another view to this one, identified by the specified subquery identifier.
        /// </summary>
        /// <typeparam name="TResult">The type of rows in the returned view.</typeparam>
        /// <param name="subqueryId">The value used to look up the additional view.</param>
        /// <param name="selector">Delegate that takes this instance and returns the additional view.</param>
        /// <returns>The view created by the passed-in function.</returns>
        public View<TResult> AttachView<TResult>(object subqueryId, Func<View<T>, View<TResult>> selector)
        {
            Argument.NotNull(subqueryId, "subqueryId");
            Argument.NotNull(selector, "selector");

            // If the key is already present the stored view is returned and the selector is not
            // called.
            var attachedObjs = RootOp.UserAttachedObjects;
            object obj;
            if (attachedObjs.TryGetValue(subqueryId, out obj))
            {
                try
                {
                    return (View<TResult>)obj;
                }
                catch (InvalidCastException)
                {
                    // A stored view of another element type is reported as an ArgumentException
                    // naming the stored type and the requested type.
                    throw new ArgumentException(EMLiveViews.View_AttachView_InvalidKey.InvariantFormat(subqueryId, obj.GetType(), typeof(View<TResult>)), "subqueryId");
                }
            }
            else
            {
                // The singleton key is exclusive: it is refused when anything is already attached,
                // and any other key is refused while the singleton is present.
                if (subqueryId == ViewImpl._singletonAttachedObjectKey)
                {
                    if (attachedObjs.Count > 0)
                        throw new InvalidOperationException(EMLiveViews.View_AlreadyHasAttachedViews);
                }
                else if (attachedObjs.ContainsKey(ViewImpl._singletonAttachedObjectKey))
                {
                    throw new InvalidOperationException(EMLiveViews.View_AlreadyHasAttachedViews);
                }

                // The selector receives this view; a view already attached elsewhere is rejected
                // before it is stored.
                var rightView = selector.Invoke(this);
                if (rightView.RootOp.IsAttachedToAnotherView)
                    throw new InvalidOperationException(EMLiveViews.View_IsAlreadyAttached);
                attachedObjs.Add(subqueryId, rightView);
                // The view is stored under its key before being attached to this view's root
                // operator.
                rightView.RootOp.AttachTo(RootOp);

                return rightView;
            }
        }

        /// <summary>
        /// Keyed form of AttachView whose stored view is cast back to the aggregation view type.
        /// </summary>
        public AggregationView<T, TResult> AttachAggregationView<TResult>(object subqueryId, Func<View<T>, AggregationView<T, TResult>> selector)
        {
            return (AggregationView<T, TResult>)AttachView<TResult>(subqueryId,
                v => selector(v));
        }

        /// <summary>
        /// Singleton-key form of AttachAggregationView, under the same exclusivity rule as
        /// AttachView.
        /// </summary>
        public AggregationView<T, TResult> AttachAggregationView<TResult>(Func<View<T>, AggregationView<T, TResult>> selector)
        {
            return AttachAggregationView(ViewImpl._singletonAttachedObjectKey, selector);
        }
        /// <summary>
        /// Refreshes the collection view and revalidates the current position, either at once when
        /// the row collection is ready or on its first RowCollectionInitialized event.
        /// </summary>
        internal override void HookMoveToFirstOnReset()
        {
            base.HookMoveToFirstOnReset();

            // Declared as null first so the lambda can refer to itself and unsubscribe after
            // running, which makes the deferred hook fire only once.
            EventHandler moveToFirst = null;
            moveToFirst = (_, __) =>
                          {
                              (this as System.ComponentModel.ICollectionView).Refresh();
                              EnsureCurrentIsValid();
                              FrontEnd.RowCollectionInitialized -= moveToFirst;
                          };
            if (FrontEnd.IsRowCollectionInitialized)
            {
                moveToFirst(null, null);
            }
            else
            {
                FrontEnd.RowCollectionInitialized += moveToFirst;
            }
        }

        /// <summary>
        /// Produces a View&lt;object&gt; whose items come from an enhanced copy of the result
        /// selector, so a view without a result selector is rejected.
        /// </summary>
        internal override View<object> CreateDynamicView()
        {
            if (RootOp.Transformation == null)
            {
                throw new NotSupportedException(EMLiveViews.View_NoResultSelector);
            }

            var asObjView = (object)this as View<object>;
            // A view that is already a View<object> with enhanced items is returned as is.
            if (asObjView != null && RootOp.ItemsAreEnhanced)
            {
                return asObjView;
            }
            var resultSelector = (System.Linq.Expressions.LambdaExpression)RootOp.Transformation.Function;
            // A null result means the selector could not be enhanced; the message names the
            // expected anonymous-type result selector.
            var convertResultSelector = LiveViewEnhancer.TryEnhanceLambda(resultSelector);
            if (convertResultSelector == null)
            {
                throw new NotSupportedException(EMLiveViews.View_ResultSelectorWithAnonymousTypeExpected.InvariantFormat(resultSelector));
            }
            return RootOp.Clone<object>(convertResultSelector).Wrapper;
        }

        #endregion Transforms

        #region ToString

        /// <summary>
        /// The text comes from the root operator's ToString.
        /// </summary>
        public override string ToString()
        {
            return RootOp.ToString();
        }

        #endregion ToString

        #region Selection

        /// <summary>
        /// WPF binding mode gets a collection view proxy over this view; every other mode binds to
        /// the row collection directly.
        /// </summary>
        internal override System.Collections.IList  GetList()
        {
            return ResolveBindingMode() != C1.LiveLinq.LiveViews.DataBindingMode.WPF ? (IList)RowCollection : CreateCollectionViewProxy();
        }

        /// <summary>
        /// Kept in a separate method so that the WPF collection view type is loaded only when WPF
        /// binding is used.
        /// </summary>
        private IList CreateCollectionViewProxy()
        {
            return new Utils.DataBinding.CollectionViewProxy(this);
        }

        #endregion Selection

        #region Monkeying with who listens

        /// <summary>
        /// Listener bookkeeping lives on the root operator: adding a handler raises its count and
        /// removing one lowers it.
        /// </summary>
        internal override void AddHandler(Delegate listener)
        {
            RootOp.IncreaseListenerCount(listener);
        }

        internal override void RemoveHandler(Delegate listener)
        {
            RootOp.DecreaseListenerCount(listener);
        }

        #endregion Monkeying with who listens

        #region Grouping

        /// <summary>
        /// The grouped view is built from the row collection's group descriptions on the first call
        /// and reused by every later call.
        /// </summary>
        internal override System.Collections.ObjectModel.ReadOnlyObservableCollection<Object>  GetGroupDescriptions()
        {
            if (groupDescriptionCache == null) groupDescriptionCache = new GroupedView<T>(this, RowCollection.GroupDescriptions);
            return groupDescriptionCache.RootItems;
        }

        #endregion

        #region CollectionView

        /// <summary>
        /// Each call returns a new collection view over this view, passing null as its second
        /// argument.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override System.ComponentModel.ICollectionView CreateCollectionView()
        {
            return new Utils.DataBinding.C1CollectionView<T>(this, null);
        }

        #endregion
    }
}
