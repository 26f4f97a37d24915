using System;
using System.Collections.Generic;
using C1.LiveLinq;
using C1.LiveLinq.DataStructures;

/// <summary>
/// A red-black tree whose nodes are created on demand, one per key, to hold values of type
/// <typeparamref name="T"/>; insertion is top-down, like the removal of <see cref="RedBlackTree2{T}"/>,
/// so it needs neither parent links nor a walk back up.
/// </summary>
internal abstract class IndexQueryBase2<TKey, T> : RedBlackTree2<TKey>
{
    protected IndexQueryBase2(IComparer<TKey> keyComparer)
        : base(keyComparer)
    {
    }

    /// <summary>
    /// Creates the node for a key that is not in the tree yet.
    /// </summary>
    protected virtual RBNodeBase<TKey> CreateNode(TKey key, T item)
    {
        return CreateBucket(key, item);
    }

    /// <summary>
    /// Creates the node that holds the items of a new key; by default a node with one value.
    /// </summary>
    protected virtual RBNodeBase<TKey> CreateBucket(TKey key, T item)
    {
        return new GroupEntry<TKey, T>(key, item);
    }

    /// <summary>
    /// Returns the node of the key, inserting a new one when there is none.
    /// </summary>
    /// <param name="key">The key to look for.</param>
    /// <param name="created">Set to <c>true</c> when the node was inserted by this call.</param>
    public RBNodeBase<TKey> FindOrCreateChildNode(TKey key, out bool created)
    {
        created = false;
        if (Root2 == null)
        {
            Root2 = CreateNode(key, default(T));
            Root2.Color = NodeColor.Black;
            created = true;
            Count++;
            return Root2;
        }

        // As in RemoveNode, a sentinel above the root lets rotations at the top be written like
        // any other; t is the great-grandparent, g the grandparent, p the parent of node.
        RBNodeBase<TKey> head = new GroupEntry<TKey, int>(default(TKey), 0) { Right = Root2 };
        RBNodeBase<TKey> t = head;
        RBNodeBase<TKey> g = null;
        RBNodeBase<TKey> p = null;
        RBNodeBase<TKey> node = Root2;
        bool dir = false;
        bool last = false;

        while (true)
        {
            if (node == null)
            {
                // New nodes are red, so black heights stay equal; only a red parent needs a fix.
                p[dir] = node = CreateNode(key, default(T));
                created = true;
                Count++;
            }
            else if (IsRed(node.Left) && IsRed(node.Right))
            {
                // A node with two red children is split on the way down, so a new leaf never
                // lands under a full node.
                node.Color = NodeColor.Red;
                node.Left.Color = NodeColor.Black;
                node.Right.Color = NodeColor.Black;
            }

            if (IsRed(node) && IsRed(p))
            {
                // Two reds in a row: rotate the grandparent, once when node is an outer grandchild,
                // twice when it is an inner one.
                bool dir2 = ReferenceEquals(t.Right, g);
                if (ReferenceEquals(node, p[last]))
                    t[dir2] = g.SingleRotation(!last);
                else
                    t[dir2] = g.DoubleRotation(!last);
            }

            int cmp = Comparer.Compare(node.Key, key);
            if (cmp == 0)
                break;

            last = dir;
            dir = cmp < 0;
            if (g != null)
                t = g;
            g = p;
            p = node;
            node = node[dir];
        }

        Root2 = head.Right;
        Root2.Color = NodeColor.Black;
        return node;
    }
}
