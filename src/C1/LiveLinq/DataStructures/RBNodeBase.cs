using System.Collections.Generic;

namespace C1.LiveLinq.DataStructures
{
    /// <summary>
    /// A node of a red-black tree: a key, a colour and two children. Derived nodes carry the
    /// values stored under the key.
    /// </summary>
    /// <typeparam name="T">The type of the key.</typeparam>
    public abstract class RBNodeBase<T> : NodeTraversal<T>.IRootHolder
    {
        /// <summary>
        /// A node with the key and no children.
        /// </summary>
        protected RBNodeBase(T key)
        {
            Key = key;
        }

        /// <summary>Gets the key of this node.</summary>
        public T Key { get; private set; }

        /// <summary>Gets or sets the child with the smaller keys.</summary>
        public RBNodeBase<T> Left { get; set; }

        /// <summary>Gets or sets the child with the greater keys.</summary>
        public RBNodeBase<T> Right { get; set; }

        internal NodeColor Color { get; set; }

        /// <summary>
        /// The child on one side: <c>true</c> gives the right child, <c>false</c> the left one.
        /// </summary>
        internal RBNodeBase<T> this[bool right]
        {
            get { return right ? Right : Left; }
            set
            {
                if (right)
                    Right = value;
                else
                    Left = value;
            }
        }

        /// <summary>
        /// Takes over the key of another node; used when a removed node's place is kept and
        /// filled with the contents of its in-order neighbour. Colour and children stay.
        /// </summary>
        public virtual void CopyFrom(RBNodeBase<T> a)
        {
            Key = a.Key;
        }

        /// <summary>
        /// Rotates this subtree towards <paramref name="dir"/> and returns its new root, the former
        /// child on the other side. The new root turns black and this node red.
        /// </summary>
        internal RBNodeBase<T> SingleRotation(bool dir)
        {
            RBNodeBase<T> save = this[!dir];
            this[!dir] = save[dir];
            save[dir] = this;
            Color = NodeColor.Red;
            save.Color = NodeColor.Black;
            return save;
        }

        /// <summary>
        /// Rotates the child on the other side away from <paramref name="dir"/>, then this subtree
        /// towards it, and returns the new root.
        /// </summary>
        internal RBNodeBase<T> DoubleRotation(bool dir)
        {
            this[!dir] = this[!dir].SingleRotation(!dir);
            return SingleRotation(dir);
        }

        /// <summary>
        /// Finds the node with the key in this subtree, or null.
        /// </summary>
        internal RBNodeBase<T> Find(T key, IComparer<T> comparer)
        {
            RBNodeBase<T> node = this;
            while (node != null)
            {
                int cmp = comparer.Compare(node.Key, key);
                if (cmp == 0)
                    return node;
                node = node[cmp < 0];
            }
            return null;
        }

        /// <summary>
        /// All nodes of this subtree, in pre-order (node, left subtree, right subtree).
        /// </summary>
        internal IEnumerable<RBNodeBase<T>> Nodes()
        {
            return NodeTraversal<T>.PreOrder(this);
        }

        RBNodeBase<T> NodeTraversal<T>.IRootHolder.Root
        {
            get { return this; }
        }

        /// <summary>
        /// Writes this subtree, one node a line with its children indented below it.
        /// </summary>
        /// <param name="writer">The target.</param>
        /// <param name="side">Written before the node, to tell which child of its parent it is;
        /// null for the root.</param>
        internal void Print(TreeTextWriter writer, string side)
        {
            if (side != null)
                writer.Write(side);
            writer.WriteLine("{0} ({1})", Key, Color);
            writer.IndentLevel++;
            if (Left != null)
                Left.Print(writer, "L: ");
            if (Right != null)
                Right.Print(writer, "R: ");
            writer.IndentLevel--;
        }
    }
}
