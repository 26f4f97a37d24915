/*
 * Base class for axes that pick nodes of type T1 from a container T0 and keep an XmlUnaryView's
 * per-row item lists current as the container changes. Subclasses supply Select222. The base
 * matches names against Name, and the shared NotSpecifiedName instance means no filter. Handle
 * gets a row and a change. A change on a direct child goes to OnDirectChange, which adds, removes,
 * re-evaluates a rename or notifies through the owner view. A deeper change is reported as a
 * modification of the direct child holding it. OwnerView must be set before changes arrive;
 * CloneDetached clears it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Xml;

internal abstract class XmlAxis<T0, T1> : IViewRowHandler<T0> where T0 : XContainer where T1 : XObject
{
    protected const bool nameFilterEnabled = false;

    private XmlUnaryView<T0, T1> ownerView;

    public abstract IEnumerable<T1> Select222(T0 container);

    public XmlUnaryView<T0, T1> OwnerView
    {
        get { return this.ownerView; }
        set { this.ownerView = value; }
    }

    public bool HasNameFilter
    {
        // XName objects are atomized, so this reference test acts as a name comparison against the
        // sentinel.
        get { return (object)this.Name != (object)NotSpecifiedName; }
    }

    public XName Name { get; private set; }

    internal XmlAxis(XName name)
    {
        this.Name = name;
    }

    public bool IsMatch(T1 node)
    {
        if (node == null)
            return false;
        return this.IsMatchingName(node, XmlExtensions.GetNodeName(node));
    }

    public bool IsMatchingName(T1 node, XName name)
    {
        // With no filter, every non-null node matches. Otherwise the given name, which may be an
        // old name during a rename, must equal Name.
        return node != null && (!this.HasNameFilter || name == this.Name);
    }

    public virtual void Handle(ViewRow<T0> row, NodeChange change)
    {
        // Ancestors.Length sets the route: with none, the base does nothing; with one, Subtree is
        // a direct child; with more, the change lies inside a direct child.
        switch (change.Ancestors.Length)
        {
            case 0:
                return;
            case 1:
                T1 node = change.Subtree as T1;
                // Every direct child's change is handed on, as a renamed or removed node may have
                // matched under its old name.
                if (node != null)
                {
                    this.OnDirectChange(row, change);
                    return;
                }
                // A direct child that is not a T1 produces no update.
                break;
            default:
                // Length - 2 picks the direct child holding the change; with three ancestors, that
                // is entry 1.
                T1 modified = change.Ancestors[change.Ancestors.Length - 2] as T1;
                if (this.IsMatch(modified))
                    this.NotifyModified(row, modified, change);
                break;
        }
    }

    private void OnDirectChange(ViewRow<T0> row, NodeChange change)
    {
        T1 node = change.Subtree as T1;
        switch (change.Kind)
        {
            case ExpressionPhase.Phase1:
                // A new child that fails the name filter is ignored.
                if (this.IsMatch(node))
                {
                    this.OwnerView.AddItem(row, node);
                    return;
                }
                break;
            case ExpressionPhase.Phase4:
                this.RemoveItem(row, node);
                return;
            case ExpressionPhase.Phase2:
                this.OnMoved(row, change, 1);
                return;
            case ExpressionPhase.Phase3:
                this.OnNodeRemoved(row, change);
                return;
            default:
                // Any kind other than these four throws.
                throw new ArgumentOutOfRangeException();
        }
    }

    protected void OnNodeRemoved(ViewRow<T0> row, NodeChange change)
    {
        T1 node = change.Subtree as T1;
        if (this.IsMatch(node))
            this.NotifyModified(row, node, change);
    }

    /// <summary>
    /// Tests the node under its old and current names. If both match, the existing row is notified
    /// with skip ancestors dropped; if only the old name matched, the row is removed; if only the
    /// new one matches, a row is added. Example: with filter "a", a rename from "a" to "b" gives
    /// matchedBefore true and matchesNow false, so the row is removed.
    /// </summary>
    protected void OnMoved(ViewRow<T0> row, NodeChange change, int skip)
    {
        NodeNameChange nameChange = change as NodeNameChange;
        T1 node = change.Subtree as T1;
        bool matchesNow = this.IsMatch(node);
        bool matchedBefore = this.IsMatchingName(node, nameChange.OldName);
        if (matchedBefore && matchesNow)
        {
            this.InsertItem(row, node, change, skip);
            return;
        }
        if (matchedBefore)
        {
            this.RemoveItem(row, node);
            return;
        }
        if (matchesNow)
            this.OwnerView.AddItem(row, node);
    }

    protected NodeRow<T0, T1> FindItem(ViewRow<T0> row, T1 node)
    {
        return this.OwnerView.CreateItemRow(row, node);
    }

    protected IEnumerable<NodeRow<T0, T1>> GetItems(ViewRow<T0> row)
    {
        return this.OwnerView.GetRowItems(row);
    }

    private void NotifyModified(ViewRow<T0> row, T1 node, NodeChange change)
    {
        this.InsertItem(row, node, change, 1);
    }

    protected void InsertItem(ViewRow<T0> row, T1 node, NodeChange change, int skip)
    {
        int index;
        // The owner view returns the row together with its index, so the notification carries the
        // row's position.
        NodeRow<T0, T1> itemRow = this.OwnerView.FindItem(row, node, out index);
        this.OwnerView.NotifyChange(itemRow, change.SkipAncestors(skip), index);
    }

    protected bool RemoveItem(ViewRow<T0> row, T1 node)
    {
        return this.OwnerView.RemoveItem2(row, node);
    }

    internal virtual XmlAxis<T0, T1> CloneDetached()
    {
        // MemberwiseClone copies Name and any subclass fields. Clearing ownerView leaves the clone
        // unattached until a view sets it.
        XmlAxis<T0, T1> clone = this.MemberwiseClone() as XmlAxis<T0, T1>;
        clone.ownerView = null;
        return clone;
    }

    public virtual bool SupportsPositions
    {
        get { return true; }
    }

    public T1 CreateNew()
    {
        // A filtered axis names the new node Name; otherwise a default name is used. An attribute
        // is built whenever T1 can hold an XAttribute, including XObject. For XNode the result is
        // an element.
        XName name = this.HasNameFilter ? this.Name : null;
        if (typeof(XAttribute).IsAssignableFrom(typeof(T1)))
            return (object)new XAttribute(name ?? (XName)"newAttribute", "newValue") as T1;
        return (object)new XElement(name ?? (XName)"newElement") as T1;
    }

    public virtual void RemoveSelected2(T0 container)
    {
        // Each selected node is detached through XmlExtensions.Detach; AttributeSelector,
        // RootElementSelector and DescendantSelector replace this with their own removal.
        foreach (T1 node in this.Select222(container))
            XmlExtensions.Detach(node);
    }

    /// <summary>
    /// Sentinel meaning no name filter; the constructors without a name pass it.
    /// </summary>
    internal static readonly XName NotSpecifiedName = "NameNotSpecified";
}
