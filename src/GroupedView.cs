/*
 * Builds and maintains a tree of CollectionViewGroup nodes over a view's items, with one level per
 * GroupDescription and leaf groups holding the items. Regroup rebuilds the whole tree, and the
 * view's Changed event then applies single adds, removes and modifies in place. Sibling groups are
 * kept ordered by name with the comparers that Regroup creates. leafByItem records each item's
 * leaf, so a removal needs no search. Branch groups keep a name index and each child's Parent link
 * in step with their child collection, and RemoveItem relies on those links to walk back up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using C1.LiveLinq;
using C1.LiveLinq.Comparers;
using C1.LiveLinq.Utils.DataBinding;

internal class GroupedView<T>
{
    private ICollectionView view;
    private ObservableCollection<GroupDescription> groupDescriptions;
    public ObservableCollection<GroupDescription> GroupDescriptions
    {
        get { return groupDescriptions; }
        private set { groupDescriptions = value; }
    }
    /// <summary>
    /// One comparer per grouping level, ordering sibling groups by Name in the view's culture;
    /// built by Regroup, which must have run before InsertItem creates groups.
    /// </summary>
    private IComparer<object>[] comparers;
    private GroupBase root;
    public ReadOnlyObservableCollection<object> RootItems
    {
        get { return root.Items; }
    }
    /// <summary>
    /// Maps each grouped item to its leaf; RemoveItem uses it both to find the leaf and to tell
    /// whether the item was grouped at all.
    /// </summary>
    private Dictionary<T, LeafGroup> leafByItem = new Dictionary<T, LeafGroup>();
    public GroupedView(ICollectionView view, ObservableCollection<GroupDescription> groupDescriptions = null)
    {
        this.view = view;
        root = new BranchGroup(null);
        GroupDescriptions = groupDescriptions ?? new ObservableCollection<GroupDescription>();
        // The tree is built before subscribing; the cast throws InvalidCastException when the view
        // is not an IObservableSource<T>.
        this.Regroup();
        ((IObservableSource<T>)this.view).Changed += this.OnSourceChanged;
    }
    /// <summary>
    /// Reset rebuilds everything. With no descriptions the tree stays empty, so incremental changes
    /// are ignored. The view's pending add item and current edit item are skipped, and a Modify is
    /// done as remove then insert so the item can land in a different group.
    /// </summary>
    private void OnSourceChanged(object sender, SourceChangeEventArgs<T> e)
    {
        if (e.ChangeType == SourceChangeType.Reset)
        {
            this.Regroup();
            return;
        }
        if (this.GroupDescriptions.Count == 0)
        {
            return;
        }
        switch (e.ChangeType)
        {
            case SourceChangeType.Add:
                if (!object.Equals(e.Item, (view as IEditableCollectionView).CurrentAddItem))
                {
                    this.InsertItem(e.Item, e.Ordinal);
                }
                break;
            case SourceChangeType.Remove:
                this.RemoveItem(e.Item);
                break;
            case SourceChangeType.Modify:
                if (!object.Equals(e.Item, (view as IEditableCollectionView).CurrentEditItem))
                {
                    this.MoveItem(e.Item, e.Ordinal);
                }
                break;
        }
    }
    /// <summary>
    /// Walks from the root one level per description, adding one to ItemCount of each group it
    /// enters, then places the item in the leaf; an ordinal of -1 appends.
    /// </summary>
    internal void InsertItem(T newItem, int index)
    {
        int ordinal = index;
        T item = newItem;
        if (item == null)
        {
            return;
        }
        // The ordinal is a position in the flat view, so the item goes right after its nearest
        // predecessor in the view that sits in the same leaf, or at position 0 when there is none.
        var addToLeaf = new Action<LeafGroup>(leaf =>
        {
            var q = leaf.Children;
            if (ordinal == -1)
            {
                q.Add(item);
            }
            else if (q.Count == 0 || ordinal == 0)
            {
                q.Insert(0, item);
            }
            else
            {
                // Example: ordinal 3 takes view item 2; if it sits at leaf index 1, the new item
                // goes in at index 2. Items of other leaves are passed over.
                var i = -1;
                for (int k = ordinal - 1; k >= 0 && i == -1; k--)
                    i = q.IndexOf(((IList<T>)view)[k]);
                q.Insert(i + 1, item);
            }
            // Recorded after placement so that RemoveItem and MoveItem can find this leaf later;
            // inserting the same item again overwrites the entry.
            leafByItem[item] = leaf;
        });
        GroupBase home = this.root;
        for (int i = 0; i < this.GroupDescriptions.Count; i++)
        {
            object name = this.GroupDescriptions[i].GroupNameFromItem(item, i, this.view.Culture);
            GroupBase next;
            // Levels above the last hold only branch groups, so the cast holds. A missing group is
            // created (a leaf at the last level) and inserted at its sorted position. That insert
            // fires BranchGroup.OnItemsChanged, which registers the name and sets Parent.
            if (!(home as BranchGroup).childrenByName.TryGetValue(name, out next))
            {
                next = i == this.GroupDescriptions.Count - 1 ? (GroupBase)new LeafGroup(name) : new BranchGroup(name);
                home.Children.Insert(Algorithms.BinarySearchForInsert<object>(home.Children, comparers[i], next), next);
            }
            // Counted on every group along the path, so a group's ItemCount is the number of items
            // beneath it.
            next.ItemCount++;
            home = next;
        }
        addToLeaf((LeafGroup)home);
    }
    /// <summary>
    /// Items missing from leafByItem, such as a pending add item that was skipped, are ignored.
    /// </summary>
    internal void RemoveItem(T item)
    {
        if (item == null)
        {
            return;
        }
        LeafGroup leaf;
        if (!leafByItem.TryGetValue(item, out leaf))
        {
            return;
        }
        leaf.Children.Remove(item);
        // The parent is read before the group is removed, because removing it from the parent's
        // Children clears its Parent. Emptied groups are removed level by level upward; for
        // example, removing the only item of leaf A under branch X drops A, and then X if A was
        // its only child.
        for (GroupBase q = leaf; q != null; )
        {
            BranchGroup parent = q.Parent;
            q.ItemCount--;
            if (q.Children.Count == 0 && parent != null)
            {
                parent.Children.Remove(q);
            }
            q = parent;
        }
        leafByItem.Remove(item);
    }
    internal void MoveItem(T item, int ordinal)
    {
        RemoveItem(item);
        this.InsertItem(item, ordinal);
    }
    /// <summary>
    /// Clears the tree and the item map, rebuilds the comparers, then appends every view item in
    /// enumeration order, so leaf order follows the view; with no descriptions it stops after
    /// clearing.
    /// </summary>
    internal void Regroup()
    {
        this.root.Children.Clear();
        this.leafByItem.Clear();
        if (this.GroupDescriptions.Count == 0)
        {
            return;
        }
        this.comparers = new IComparer<object>[this.GroupDescriptions.Count];
        for (int i = 0; i < this.GroupDescriptions.Count; i++)
        {
            this.comparers[i] = ComparerExtensions.CreateItemComparer<object, object>(g => ((GroupBase)g).Name, this.view.Culture);
        }
        // The pending add item is left out, matching OnSourceChanged, which skips it on Add.
        object addItem = (this.view as IEditableCollectionView).CurrentAddItem;
        foreach (T h in this.view)
        {
            if (!object.Equals(h, addItem))
            {
                this.InsertItem(h, -1);
            }
        }
    }
    /// <summary>
    /// Tree node holding the parent branch and exposing CollectionViewGroup's protected item list
    /// and count to GroupedView.
    /// </summary>
    private abstract class GroupBase : CollectionViewGroup
    {
        private BranchGroup parent;
        public BranchGroup Parent
        {
            get { return parent; }
            set { parent = value; }
        }
        public GroupBase(object name)
            : base(name)
        {
        }
        /// <summary>
        /// Child groups in branches and items in leaves; changes show through the group's public
        /// Items.
        /// </summary>
        public ObservableCollection<object> Children
        {
            get { return this.ProtectedItems; }
        }
        /// <summary>
        /// Writes the protected count that CollectionViewGroup reports as ItemCount.
        /// </summary>
        public int ItemCount
        {
            get { return this.ProtectedItemCount; }
            set { this.ProtectedItemCount = value; }
        }
    }
    private class LeafGroup : GroupBase
    {
        public override bool IsBottomLevel
        {
            get { return true; }
        }
        public LeafGroup(object name)
            : base(name)
        {
        }
    }
    private class BranchGroup : GroupBase
    {
        /// <summary>
        /// Child groups by name, kept in step with Children by OnItemsChanged; InsertItem reads it
        /// to find an existing group.
        /// </summary>
        internal IDictionary<object, GroupBase> childrenByName = new NullKeyDictionary<object, GroupBase>();
        public BranchGroup(object name)
            : base(name)
        {
            this.ProtectedItems.CollectionChanged += this.OnItemsChanged;
        }
        /// <summary>
        /// Add, Remove and Replace register new children and drop old ones, setting or clearing
        /// their Parent; any other action, such as the Reset from Clear, rebuilds the index from
        /// the current children.
        /// </summary>
        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    if (e.NewItems != null)
                    {
                        foreach (GroupBase newItem in e.NewItems)
                        {
                            this.childrenByName.Add(newItem.Name, newItem);
                            newItem.Parent = this;
                        }
                    }
                    if (e.OldItems != null)
                    {
                        foreach (GroupBase k in e.OldItems)
                        {
                            this.childrenByName.Remove(k.Name);
                            k.Parent = null;
                        }
                    }
                    break;
                default:
                    this.childrenByName.Clear();
                    foreach (GroupBase j in this.ProtectedItems)
                    {
                        this.childrenByName.Add(j.Name, j);
                    }
                    break;
            }
        }
        public override bool IsBottomLevel
        {
            get { return false; }
        }
    }
}
