/*
 * Provides the shared base for filter views. It holds the predicate, replays each entry of a
 * source change log through the subclass handlers for addition, edit and removal, and refills by
 * scanning the source. Subclasses supply the row store that the count and enumeration read. The
 * class also acts as an IFilterOperator, so a rewrite can clone it over another source or
 * predicate, or drop its ordering.
 */
#nullable disable
namespace C1.LiveLinq.LiveViews.Selection {
    using C1.LiveLinq.Optimization.LogicalOperators;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Linq.Expressions;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public abstract class SelectionView<T> : UnaryView<T, T>, IFilterOperator, IUnaryOperator
            , IOperator
            , IOperatorFactory
    {
        private protected readonly C1.LiveLinq.Expressions.Function<T, bool> _predicate;
        private protected readonly C1.LiveLinq.Expressions.Function<T, bool> _originalPredicate;

        /// <summary>
        /// The check runs once per closed generic type, against the open generic type.
        /// </summary>
        private static readonly bool _shouldTrace = Trace.IsEnabledFor(typeof(SelectionView<>));

        protected abstract ICollection<ViewRow<T>> Rows { get; }

    protected abstract SelectionView<T> Clone(UnaryViewArguments<T> args, Expressions.Function<T, bool> predicate);

    protected abstract void ProcessRemove(ViewRow<T> row, T oldItem, int realOrdinal);

    protected abstract void ProcessEdit(RowChange<T> change);

    protected abstract void ProcessAddition(ViewRow<T> row, int ordinal);

    /// <summary>
    /// A predicate exception becomes an InvalidOperationException whose message names the original
    /// predicate; the exception is kept as the inner one.
    /// </summary>
    protected bool DoesItemSatisfy(T item)
    {
      try
      {
        return _predicate.Invoke(item);
      }
      catch (Exception e)
      {
        throw new InvalidOperationException(EMCommon.Exception_InPredicate.InvariantFormat(_originalPredicate), e);
      }
    }

    public override OperatorType OpType => OperatorType.Selection;

        internal override bool ProducesNewRows => false;
        /// <summary>
        /// The view adds no rows of its own, so whether it holds rows of another view is answered
        /// by its source.
        /// </summary>
        protected override bool HasRowsOfCore(ViewImpl<T> view) => Source.View.HasRowsOf(view);

        protected sealed override int GetCount() => Rows.Count;

        protected SelectionView(UnaryViewArguments<T> args, Expressions.Function<T, bool> predicate) : base(args)
        {
            _originalPredicate = predicate;

            _predicate = predicate;
        }

        protected sealed override UnaryView<T, T> Clone(UnaryViewArguments<T> args) => Clone(args, _predicate);

        protected override IEnumerable<T> CreateQuery() => Source.View.AsItems().Where(_predicate.AsDelegate());
        LambdaExpression IFilterOperator.Predicate => _predicate.Expression;
        IFilterOperator IFilterOperator.Clone(IOperator _s, LambdaExpression f)
        {
            // LambdaExpression equality is by reference, so the existing Function is reused only
            // for the identical expression object.
            var p = f == _predicate.Expression ? _predicate
                : new Expressions.Function<T, bool>(f);

            var args = base.Arguments.CopyForView((ViewImpl<T>)_s);
            return Clone(args, p);
        }

        OrderMode IFilterOperator.Order => OrderMode.FromViewOrder(this.Order);

        bool IFilterOperator.IsOrdered => false;

        IFilterOperator IFilterOperator.WithOrderBy(OrderMode o)
        {
            // Only removing order is supported: any non-null order throws. A view that is already
            // unordered returns itself. A list view becomes an OrderedSelectionView that does not
            // keep all rows, and any other view becomes a set view.
            if (o != null) throw new NotSupportedException();
            if (this.Order == ViewOrder.NotPreserved) return this;

            var args = base.Arguments.Copy();
            if (Type == ViewType.List) return new OrderedSelectionView<T>(args, _predicate, false);
            return new SelectionSetView<T>(args, _predicate);
        }

        protected override void RebuildCore()
        {
            // A suspendable store refills with notifications off and turns them back on afterwards,
            // even if the predicate throws.
            var setState = Rows as ISuspendable;
            if (setState != null) setState.NotificationsEnabled = false;

            try
            {
                Rows.Clear();
                foreach (var r in Source.View)
                {
                    if (DoesItemSatisfy(r.Item)) Rows.Add(r);
                }
            }
            finally
            {
                if (setState != null) setState.NotificationsEnabled = true;
            }
        }

        protected sealed override IEnumerator<ViewRow<T>> GetEnumeratorCore()
        {
            return Rows.GetEnumerator();
        }

        private void ProcessChange(RowChange<T> change)
        {
            var row = change.Row;

            // Added rows go to ProcessAddition and removed rows to ProcessRemove; change types
            // other than add, modify, replace and remove are ignored.
            switch (change.Type)
            {
                case RowChangeType.Add:
                    ProcessAddition(row, change.Ordinal);
                    break;

                case RowChangeType.Modify:
                case RowChangeType.Replace:
                    // A row whose removal is pending is not read; its Remove follows.
                    if (row.IsDetached) break;
                    // A pinned row is not tested against the predicate. If it is present, the
                    // change is forwarded with its ordinal recomputed for this view.
                    if (!change.Row.IsPinned)
                    {
                        ProcessEdit(change);
                        break;
                    }
                    if (Contains(change.Row))
                    {
                        RecalculateIndex(ref change);
                        OnChanged(change);
                    }
                    break;

                case RowChangeType.Remove:
                    ProcessRemove(row, change.AlternativeItem, change.Ordinal);
                    break;

                default:
                    return;
            }
        }

        private void RecalculateIndex(ref RowChange<T> change)
        {
            // Nothing happens unless item ordinals are provided. Otherwise the source ordinal is
            // replaced by this view's index; for example, a row at source position 5 that is the
            // second kept row gets ordinal 1.
            if (!_provideItemOrdinals) return;

            var localOrdinal = this.IndexOf(change.Row);
            if (localOrdinal != change.Ordinal) change = change.WithOrdinal(localOrdinal);
        }

        protected override void ProcessLog(SourceChanges<T> changes)
        {
            // Each change log entry is handled in turn and tracing is indented while it runs.
            Trace.WriteLineIf(_shouldTrace, "Start processing change log. Change count: {0}", changes.Count);

            Trace.IncrementIndent();

            // Without a kept order, changes to held rows are taken in before added rows, so a sort
            // over this view places an added row among rows whose keys are already current.
            foreach (var change in Order == ViewOrder.Preserved ? changes : changes.OrderByChangeType())
            {
                ProcessChange(change);
            }

            Trace.WriteLineIf(_shouldTrace, "------- Change log processed");

            Trace.DecrementIndent();
        }

        public override bool CanClear => CanDelete;

        /// <summary>
        /// Deletes only this view's rows, working on a copy because each delete changes them.
        /// </summary>
        public override void Clear()
        {
            foreach (var row in this.ToList()) Delete(row);
        }

        protected override List<KeyValuePair<int?, LambdaExpression>> GetUsedExpressions()
        {
            var result = base.GetUsedExpressions();

            // The predicate is added to the base's list under key 0.
            result.Add(0, _predicate.Expression);

            return result;
        }
    }
}
