/*
 * Describes changes in a tracked XML tree and folds a sequence of them into a shorter equivalent
 * one. A NodeChange names the changed node, its ancestors (nearest first, ending at the tracked
 * node) and its kind. NodeNameChange adds the old and new names. ChangeAccumulator keeps one
 * pending entry per changed node and merges later changes into it: an addition and then a removal
 * cancel out, a removal and then an addition become a replacement, and two renames merge into one.
 * Nested entries are dropped, linked or turned into a reset. Accumulate replays the source through
 * it and yields the merged changes, or a single Reset when the changes cannot be ordered
 * correctly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using C1.LiveLinq;
using C1.LiveLinq.LiveViews.Xml;

internal class NodeChange : IValidatable
{
    public XObject Subtree;
    public XObject[] Ancestors;
    public ExpressionPhase Kind;

    /// <summary>
    /// An empty ancestor list means the change is on the tracked node itself.
    /// </summary>
    public bool IsRoot
    {
        get
        {
            return this.Ancestors.Length == 0;
        }
    }

    public NodeChange(XObject subtree, ExpressionPhase kind)
    {
        this.Subtree = subtree;
        this.Kind = kind;
    }

    public override string ToString()
    {
        // Phase5 is the kind of NodeChange.Reset, whose Subtree is null, so it is printed without
        // node details.
        if (this.Kind == ExpressionPhase.Phase5)
        {
            return "Reset";
        }
        var builder = new StringBuilder();
        builder.Append("Type = ").Append(this.Kind);
        builder.Append("; Type = ").Append(this.Subtree.NodeType);
        this.AppendDetails(builder);

        builder.AppendLine().Append("; Node: ").Append(XmlExtensions.ToDisplayText(this.Subtree));
        builder.AppendLine().Append("Ancestors {");
        foreach (var ancestor in this.Ancestors)
        {
            builder.Append('\t').Append(XmlExtensions.ToDisplayText(ancestor));
            builder.AppendLine();
        }
        builder.Append("}");
        return builder.ToString();
    }

    protected virtual void AppendDetails(StringBuilder builder)
    {
    }

    /// <summary>
    /// Drops the last count ancestors, the ones farthest from the node. For example, [c, b, root]
    /// with count 1 becomes [c, b]. Count 0 returns the same instance. A count above
    /// Ancestors.Length gives a negative array size and throws.
    /// </summary>
    public NodeChange SkipAncestors(int count)
    {
        if (count == 0)
        {
            return this;
        }
        if (count == this.Ancestors.Length)
        {
            return this.Clone(EmptyArray<XObject>.Instance);
        }
        var newAncestors = new XObject[this.Ancestors.Length - count];
        Array.Copy(this.Ancestors, newAncestors, newAncestors.Length);
        return this.Clone(newAncestors);
    }

    /// <summary>
    /// Virtual, so that NodeNameChange copies keep their names.
    /// </summary>
    protected virtual NodeChange Clone(XObject[] newAncestors)
    {
        return new NodeChange(this.Subtree, this.Kind) { Ancestors = newAncestors };
    }

    [Conditional("DEBUG")]
    public virtual void Validate()
    {
    }

    void IValidatable.Validate()
    {
    }

    /// <summary>
    /// The shared reset marker: kind Phase5 and no subtree.
    /// </summary>
    public static readonly NodeChange Reset = new NodeChange(null, ExpressionPhase.Phase5);
}

internal class NodeNameChange : NodeChange
{
    public XName NewName;
    public XName OldName;

    /// <summary>
    /// Renames always have kind Phase2, which ToState maps to Renamed.
    /// </summary>
    public NodeNameChange(XObject subtree)
        : base(subtree, ExpressionPhase.Phase2)
    {
    }

    protected override void AppendDetails(StringBuilder builder)
    {
        builder.Append("; New name = ").Append(this.NewName).Append("; Old name = ").Append(this.OldName);
    }

    protected override NodeChange Clone(XObject[] newAncestors)
    {
        return new NodeNameChange(this.Subtree) { NewName = this.NewName, OldName = this.OldName, Ancestors = newAncestors };
    }

    public override void Validate()
    {
    }
}

internal class ChangeAccumulator
{
    /// <summary>
    /// Keyed by the changed node, with one pending entry each.
    /// </summary>
    private readonly Dictionary<XObject, PendingChange> items = new Dictionary<XObject, PendingChange>();
    /// <summary>
    /// Set where the fold meets changes it cannot order right; Accumulate then hands on a Reset.
    /// </summary>
    private bool reset;

    private enum PendingChangeState
    {
        Added,
        Removed,
        Replaced,
        Updated,
        Renamed,
        RenamedAndUpdated
    }

    private class PendingChange : IComparable<PendingChange>
    {
        /// <summary>
        /// Original is yielded first and Latest, if set, after it. A replacement yields its removal
        /// and then its addition, and a renamed-and-updated node yields its rename and then its
        /// update.
        /// </summary>
        public NodeChange Original;
        public NodeChange Latest;
        public PendingChangeState State;
        /// <summary>
        /// The removal of the node that contains this removed node; sorting puts this removal
        /// before that one.
        /// </summary>
        public PendingChange Dependent;

        public bool IsInsertion
        {
            get
            {
                return this.State == PendingChangeState.Added || this.State == PendingChangeState.Replaced;
            }
        }

        public int CompareTo(PendingChange other)
        {
            // Entries with a dependency come first, ordered by their dependencies, recursively;
            // entries without one come last.
            if (this.Dependent == null)
            {
                return other.Dependent == null ? 0 : 1;
            }
            return other.Dependent == null ? -1 : this.Dependent.CompareTo(other.Dependent);
        }
    }

    /// <summary>
    /// Phase5 throws here, but Accumulate returns before a reset reaches Add.
    /// </summary>
    private static PendingChangeState ToState(ExpressionPhase changeType)
    {
        switch (changeType)
        {
            case ExpressionPhase.Phase1:
                return PendingChangeState.Added;
            case ExpressionPhase.Phase2:
                return PendingChangeState.Renamed;
            case ExpressionPhase.Phase3:
                return PendingChangeState.Updated;
            case ExpressionPhase.Phase4:
                return PendingChangeState.Removed;
            default:
                throw new ArgumentOutOfRangeException("changeType");
        }
    }

    public void Add(NodeChange change)
    {
        PendingChange item;
        if (this.items.Count > 0)
        {
            // A change inside a subtree already recorded as added or replaced is covered by that
            // insertion. A node added back inside it drops its kept removal. A removal inside a
            // replaced node, or a node added inside it whose removal from elsewhere is kept, cannot
            // be ordered against the insertion, so the views rebuild.
            foreach (var ancestor in change.Ancestors)
            {
                PendingChange ancestorItem;
                if (this.items.TryGetValue(ancestor, out ancestorItem) && ancestorItem.IsInsertion)
                {
                    // The added node already has an entry, which here can only be an earlier
                    // removal. If that removal was not from inside this inserted ancestor, the
                    // node moved in from elsewhere, so reset is set.
                    if (change.Kind == ExpressionPhase.Phase1 && this.items.TryGetValue(change.Subtree, out item))
                    {
                        this.reset |= !IsAncestor(item.Original, ancestor);
                        this.items.Remove(change.Subtree);
                    }
                    this.reset |= ancestorItem.State == PendingChangeState.Replaced && change.Kind == ExpressionPhase.Phase4;
                    return;
                }
            }
        }

        // The first change for a node starts an entry. A first removal also prunes or links
        // entries inside the removed subtree.
        if (!this.items.TryGetValue(change.Subtree, out item))
        {
            item = new PendingChange
            {
                Original = change,
                State = ToState(change.Kind)
            };
            if (change.Kind == ExpressionPhase.Phase4)
            {
                this.OnRemoving(change.Subtree, item);
            }
            this.items.Add(change.Subtree, item);
            return;
        }
        // A later change for the same node merges into its entry by kind.
        switch (change.Kind)
        {
            case ExpressionPhase.Phase1:
                OnAdded(item, change);
                break;
            case ExpressionPhase.Phase3:
                OnUpdated(item, change);
                break;
            case ExpressionPhase.Phase2:
                this.OnRenamed(item, change as NodeNameChange);
                break;
            case ExpressionPhase.Phase4:
                this.OnRemoved(item, change);
                break;
        }
    }

    /// <summary>
    /// Removed then added becomes Replaced. Any other earlier state ignores the addition.
    /// </summary>
    private static void OnAdded(PendingChange item, NodeChange change)
    {
        if (item.State == PendingChangeState.Removed)
        {
            item.Latest = change;
            item.State = PendingChangeState.Replaced;
        }
    }

    /// <summary>
    /// Only a pending rename gains the update. A node already updated, added or replaced needs
    /// nothing more, because its first change stands.
    /// </summary>
    private static void OnUpdated(PendingChange item, NodeChange change)
    {
        if (item.State == PendingChangeState.Renamed)
        {
            item.Latest = change;
            item.State = PendingChangeState.RenamedAndUpdated;
        }
    }

    /// <summary>
    /// An update followed by a rename puts the rename first. A rename back to the starting name
    /// cancels it: a plain rename drops the entry, and a rename with an update keeps only the
    /// update. Otherwise two renames merge, so a→b then b→c becomes a→c.
    /// </summary>
    private void OnRenamed(PendingChange item, NodeNameChange change)
    {
        switch (item.State)
        {
            case PendingChangeState.Updated:
                item.Latest = item.Original;
                item.Original = change;
                item.State = PendingChangeState.RenamedAndUpdated;
                return;
            case PendingChangeState.Renamed:
            case PendingChangeState.RenamedAndUpdated:
                NodeNameChange workingRename = item.Original as NodeNameChange;
                if (workingRename.OldName == change.NewName)
                {
                    if (item.State == PendingChangeState.Renamed)
                    {
                        this.items.Remove(change.Subtree);
                        return;
                    }
                    item.Original = item.Latest;
                    item.Latest = null;
                    item.State = PendingChangeState.Updated;
                    return;
                }
                item.Original = new NodeNameChange(change.Subtree)
                {
                    OldName = workingRename.OldName,
                    NewName = change.NewName,
                    Ancestors = change.Ancestors
                };
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// True when subtree lies above the changed node in change's ancestor list; a node is never its
    /// own ancestor.
    /// </summary>
    private static bool IsAncestor(NodeChange change, XObject subtree)
    {
        return Array.IndexOf(change.Ancestors, subtree) != -1;
    }

    private void OnRemoved(PendingChange item, NodeChange change)
    {
        switch (item.State)
        {
            // Added then removed leaves no trace, but the nested entries are still pruned below.
            case PendingChangeState.Added:
                this.items.Remove(change.Subtree);
                break;
            // The removal replaces an update or rename; a replaced node keeps its first removal.
            case PendingChangeState.Updated:
            case PendingChangeState.Renamed:
            case PendingChangeState.RenamedAndUpdated:
                item.Original = change;
                goto case PendingChangeState.Replaced;
            case PendingChangeState.Replaced:
                item.Latest = null;
                item.State = PendingChangeState.Removed;
                break;
            // A node already removed ignores a second removal and skips OnRemoving.
            default:
                return;
        }
        this.OnRemoving(change.Subtree, item);
    }

    /// <summary>
    /// Entries under the removed subtree are dropped, because the removal covers them. Earlier
    /// removals under it become dependents so they sort first. The removed item itself is never
    /// matched, because its own ancestors do not include it.
    /// </summary>
    private void OnRemoving(XObject removedSubtree, PendingChange removedItem)
    {
        var removeList = new List<XObject>();
        foreach (var item in this.items)
        {
            PendingChange innerItem = item.Value;
            bool isAncestor = IsAncestor(innerItem.Original, removedSubtree);
            switch (innerItem.State)
            {
                case PendingChangeState.Removed:
                    if (isAncestor)
                    {
                        innerItem.Dependent = removedItem;
                    }
                    break;
                case PendingChangeState.Replaced:
                    bool originalIsAncestor = isAncestor;
                    // Latest is never null for a Replaced entry, so this check is sound.
                    bool latestIsAncestor = IsAncestor(innerItem.Latest, removedSubtree);
                    // Both the removal and the re-insertion happened inside the removed subtree,
                    // so the entry is covered and dropped.
                    if (latestIsAncestor && originalIsAncestor)
                    {
                        removeList.Add(item.Key);
                    }
                    else if (latestIsAncestor)
                    {
                        // The kept removal would take the node out again after a re-insertion of
                        // the subtree, so the views rebuild.
                        this.reset = true;
                        innerItem.Latest = null;
                        innerItem.State = PendingChangeState.Removed;
                    }
                    else if (originalIsAncestor)
                    {
                        innerItem.Dependent = removedItem;
                    }
                    break;

                default:
                    if (isAncestor)
                    {
                        removeList.Add(item.Key);
                    }
                    break;
            }
        }
        // Removal waits until the loop ends, because a Dictionary cannot change while it is
        // enumerated.
        foreach (var removed in removeList)
        {
            this.items.Remove(removed);
        }
    }

    /// <summary>
    /// The source is non-generic, and each element is cast to NodeChange. The method is an
    /// iterator, so nothing is folded until the result is enumerated.
    /// </summary>
    public static IEnumerable<NodeChange> Accumulate(IEnumerable source)
    {
        var accumulator = new ChangeAccumulator();
        foreach (NodeChange change in source)
        {
            // A reset in the source is passed on and ends the output, and the changes folded
            // before it are discarded.
            if (change.Kind == ExpressionPhase.Phase5)
            {
                yield return change;
                yield break;
            }
            accumulator.Add(change);
            // So does a fold that met changes it cannot order right; the rest is not folded.
            if (accumulator.reset)
            {
                yield return NodeChange.Reset;
                yield break;
            }
        }

        // Array.Sort is not stable, so entries that compare equal may come out in any order
        // relative to each other.
        var results = accumulator.items.Values.ToArray();
        // Sorting by Dependent makes nested removals come before the removals of the nodes that
        // contain them.
        Array.Sort(results);
        foreach (var item in results)
        {
            yield return item.Original;
            if (item.Latest != null)
            {
                yield return item.Latest;
            }
        }
    }
}
