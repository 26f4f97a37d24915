/*
 * Presents one container as a view with exactly one pinned row. Every change the container's
 * tracker reports is re-raised as a Modify change on that row. Count, indexing, IndexOf and the
 * enumerator expose only that row, at position 0. Maintenance and rebuild do nothing, because
 * there is no query result to recompute. The tracker handler is added in the constructor, so
 * Clone, which builds a new view over the same container, adds a handler of its own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Linq;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Xml;
using C1.LiveLinq.Optimization.LogicalOperators;

[LiveViewMarker]
sealed class SingleItemView<T0> : ViewImpl<T0> where T0 : XContainer
{
    internal readonly PinnedDataRow<T0> Row;
    private readonly Func<T0> _newItemFactory;

    /// <summary>
    /// Handle returned by the tracker's Add; a tracker's Remove takes this handle, as
    /// RowSubscriptions shows.
    /// </summary>
    ChangeHandlerRef<NodeChange> containerChangeHandlerRef;

    public override OperatorType OpType
    {
        get
        {
            return OperatorType.Relation;
        }
    }

    public SingleItemView(T0 container, Func<T0> newItemFactory, bool readOnly) : base(readOnly)
    {
        this.Row = new PinnedDataRow<T0>(container, this);
        this._newItemFactory = newItemFactory;
        this.containerChangeHandlerRef = XmlExtensions.GetViewCache(container).Changes.Add(
            new ChangeHandler<NodeChange>((object sender, NodeChange change) => {
                // Raise Modified event on changes of the container.
                OnContainerChanged(change);
            }));
    }

    void OnContainerChanged(NodeChange change)
    {
        // The change always targets ordinal 0, the only row, and carries the node change inside
        // it.
        var modifyChange = new RowChange<T0>(this.Row, RowChangeType.Modify, 0, change);
        this.EnsureInitialized(false);
        this.OnChanged(modifyChange);
    }

    protected override IEnumerable<PropertyDescriptor> GetPropertiesOfNestedCollectionCore(PropertyPath path)
    {
        return null;
    }

    protected override IEnumerable<T0> CreateQuery()
    {
        // Sequence.Once yields the container alone, matching the single pinned row.
        return Sequence.Once(this.Row.Item);
    }

    internal override ViewImpl<T0> Clone(bool readOnly)
    {
        return new SingleItemView<T0>(this.Row.Item, this._newItemFactory, readOnly);
    }

    public override bool IsDeletedStateAvailable
    {
        get
        {
            return true;
        }
    }

    protected override Int32 GetCount()
    {
        return 1;
    }

    public override ViewType Type
    {
        get
        {
            return ViewType.List;
        }
    }

    public override bool Maintain(bool throwIfNoSnapshot)
    {
        return false;
    }

    internal override bool MaintainFromLogs()
    {
        return false;
    }

    protected override void RebuildCore()
    {
    }
    
    public override void RebuildRecursive()
    {
    }

    protected override IEnumerator<ViewRow<T0>> GetEnumeratorCore()
    {
        return new SingleItemEnumerator<ViewRow<T0>>(this.Row);
    }

    public override ViewOrder Order
    {
        get
        {
            return ViewOrder.Preserved;
        }
    }

    public override Int32 IndexOf(ViewRow<T0> row)
    {
        // Matching is by reference, so a different row or item object gets -1 even if it is equal.
        return ReferenceEquals(row, this.Row) ? 0 : -1;
    }

    public override Int32 IndexOf(T0 item)
    {
        return ReferenceEquals(this.Row.Item, item) ? 0 : -1;
    }

    public override Boolean SupportsItemOrdinals
    {
        get
        {
            return true;
        }
    }

    public override Func<T0> CreateNewItem
    {
        get { return this._newItemFactory; }
    }

    public override ViewRow<T0> this[Int32 ordinal]
    {
        get
        {
            // Any ordinal other than 0 throws, consistent with GetCount returning 1.
            if (ordinal == 0)
                return this.Row;
            throw new IndexOutOfRangeException();
        }
    }

    internal override void ValidateAnyway(Boolean supressExceptions)
    {
    }

    protected override System.ComponentModel.PropertyDescriptorCollection CreateItemPropertyCollection()
    {
        return System.ComponentModel.PropertyDescriptorCollection.Empty;
    }

    internal override void OnRowUnpinning(ViewRow row)
    {
        // Unpinning the row is reported to listeners as a Phase5 change on the container, through
        // the same path as tracked changes.
        this.OnContainerChanged(new NodeChange(this.Row.Item, ExpressionPhase.Phase5));
    }
}
