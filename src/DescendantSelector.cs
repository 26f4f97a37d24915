/*
 * Selects the descendants of a container, with or without the container itself, and keeps a view's
 * per-row item lists in step with changes anywhere below a row's item. Select222 picks the LINQ to
 * XML method from two switches: whether the container is included, and whether T1 can hold an
 * XElement. Handle first sends ancestor changes to matching item rows through UpdateOrdinals. It
 * then adds the matching nodes of an inserted subtree, or drops rows inside a removed one.
 * _indexDictionary is scratch state that is emptied after each use, and each clone gets its own.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Xml;

internal sealed class DescendantSelector<T0, T1> : XmlAxis<T0, T1> where T0 : XContainer where T1 : XNode
{
    private readonly bool _includeContainer;

    /// <summary>
    /// Yields the start node first when includeSelf is set and it is a T1 that passes the name
    /// filter. Its descendants follow, chosen as in Select222. A start node that is not a container
    /// yields at most itself.
    /// </summary>
    private IEnumerable<T1> EnumerateNodes(XObject startNode, bool includeSelf)
    {
        if (includeSelf)
        {
            T1 self = startNode as T1;
            if (self != null && (!this.HasNameFilter || XmlExtensions.GetNodeName(startNode) == this.Name))
                yield return self;
        }
        var container = startNode as XContainer;
        if (container == null)
            yield break;
        IEnumerable nodes;
        if (this.HasNameFilter)
            nodes = container.Descendants(this.Name);
        else if (_supportsXElements)
            nodes = container.Descendants();
        else
            nodes = container.DescendantNodes();
        foreach (T1 node in nodes as IEnumerable<T1>)
            yield return node;
    }

    public override IEnumerable<T1> Select222(T0 container)
    {
        IEnumerable nodes;
        if (this._includeContainer)
        {
            // The and-self methods exist only on XElement, so the generic container is cast
            // through object to reach them.
            XElement element = (object)container as XElement;
            if (_supportsXElements)
                nodes = this.HasNameFilter ? element.DescendantsAndSelf(this.Name) : element.DescendantsAndSelf();
            else
                nodes = element.DescendantNodesAndSelf();
        }
        else if (_supportsXElements)
        {
            nodes = this.HasNameFilter ? container.Descendants(this.Name) : container.Descendants();
        }
        else
        {
            nodes = container.DescendantNodes();
        }
        // Covariance lets a sequence of XElement pass as IEnumerable<T1> when T1 is a base such as
        // XNode.
        return nodes as IEnumerable<T1>;
    }

    private Dictionary<T1, int> _indexDictionary = new Dictionary<T1, int>();

    public DescendantSelector(XName name, bool includeContainer) : base(name)
    {
        this._includeContainer = includeContainer;
    }

    public DescendantSelector(bool includeContainer) : base(NotSpecifiedName)
    {
        this._includeContainer = includeContainer;
    }

    /// <summary>
    /// Stores each matching ancestor with its position plus one, then walks the row's item rows in
    /// order. Each stored item gets the change with ancestors skipped. Example: with three
    /// ancestors and the container excluded, entries 0 and 1 are checked; a match at entry 1 is
    /// stored as 2, and its row is notified with 3 - 2 = 1 ancestor skipped.
    /// </summary>
    internal void UpdateOrdinals(ViewRow<T0> row, XObject node, NodeChange change)
    {
        try
        {
            var newCount = change.Ancestors.Length;
            if (!this._includeContainer)
                newCount--;

            for (var i = 0; i < newCount; i++)
            {
                T1 ancestor = change.Ancestors[i] as T1;
                if (this.IsMatch(ancestor))
                    this._indexDictionary.Add(ancestor, i + 1);
            }

            // With no matching ancestor, the walk over item rows is skipped; the finally block
            // still runs.
            if (this._indexDictionary.Count == 0)
                return;
            var c = 0;

            foreach (NodeRow<T0, T1> cacheItem in this.GetItems(row))
            {
                int skip;
                if (this._indexDictionary.TryGetValue(cacheItem.Item, out skip))
                {
                    var takeIndex = change.Ancestors.Length - skip;
                    this.OwnerView.NotifyChange(cacheItem, change.SkipAncestors(takeIndex), c);
                }
                // c counts every item row, so it is the notified row's position in the row's list.
                c++;
            }
        }
        finally
        {
            // Clearing in finally keeps the dictionary empty even when a notification throws; a
            // leftover key would make the next Add throw as a duplicate.
            this._indexDictionary.Clear();
        }
    }

    public override void Handle(ViewRow<T0> row, NodeChange change)
    {
        this.UpdateOrdinals(row, change.Subtree, change);
        int count = change.Ancestors.Length;
        // A change with no ancestors concerns the row's item itself, and that item is selected
        // only when the container is included.
        if (count == 0 && !this._includeContainer)
            return;

        ExpressionPhase kind = change.Kind;
        if (kind == ExpressionPhase.Phase2)
        {
            // The renamed node's own row gets the change with no ancestors, as a change to itself.
            this.OnMoved(row, change, count);
            return;
        }
        if (kind == ExpressionPhase.Phase3)
        {
            this.OnNodeRemoved(row, change);
            return;
        }

        // Inserts and removals of the item itself stop here, since only nodes below it are added
        // or removed.
        if (count == 0)
            return;

        switch (change.Kind)
        {
            case ExpressionPhase.Phase1:
                // An inserted subtree may hold many matches, so its own node and every qualifying
                // descendant are added in one call.
                this.OwnerView.AddRows(row, this.EnumerateNodes(change.Subtree, true));
                return;
            case ExpressionPhase.Phase4:
                this.RemoveRecursively(row, change.Subtree);
                return;
        }
    }

    private void RemoveRecursively(ViewRow<T0> row, XObject node)
    {
        // Rows are compared by reference, and both the removed node's row and the rows of nodes
        // inside it are dropped.
        this.OwnerView.RemoveRows(row, (NodeRow<T0, T1> r) =>
            (object)r.Item == (object)node || XmlExtensions.IsInside(r.Item, node));
    }

    public override void RemoveSelected2(T0 container)
    {
        // ToList takes a snapshot first, so removing nodes does not change the sequence being
        // walked.
        foreach (T1 node in this.Select222(container).ToList())
            node.Remove();
    }

    public override bool SupportsPositions
    {
        get { return false; }
    }

    internal override XmlAxis<T0, T1> CloneDetached()
    {
        var clone = (DescendantSelector<T0, T1>)base.CloneDetached();
        // MemberwiseClone copies the dictionary reference, so the clone gets a new one and shares
        // no scratch state.
        clone._indexDictionary = new Dictionary<T1, int>();
        return clone;
    }

    /// <summary>
    /// Set once for each closed type: it is true when T1 is XElement or a base such as XNode. For
    /// XNode, only elements are then selected, and the node methods serve only T1 types that cannot
    /// hold an XElement.
    /// </summary>
    private static readonly bool _supportsXElements = typeof(XElement).IsAssignableFrom(typeof(T1));
}
