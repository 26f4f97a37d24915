using System;
using System.Collections;
using System.Collections.Generic;

namespace C1.LiveLinq.DataStructures
{
    /// <summary>
    /// A cursor on a tree. It starts on the root, can step down to a child, and can step to the
    /// next or previous node in key order; the path from the root is kept, so no node needs a
    /// parent link. A step that finds no node returns false and leaves the cursor where it was.
    /// </summary>
    internal class TreeWalker<T> : IEnumerator<RBNodeBase<T>>
    {
        private readonly RBNodeBase<T> root;
        private readonly IComparer<T> comparer;
        // Ancestors of the current node, the root first.
        private readonly List<RBNodeBase<T>> path = new List<RBNodeBase<T>>();
        private RBNodeBase<T> current;

        public TreeWalker(RBNodeBase<T> root)
            : this(root, null)
        {
        }

        public TreeWalker(RBNodeBase<T> root, IComparer<T> comparer)
        {
            this.root = root;
            this.comparer = comparer;
            current = root;
        }

        public RBNodeBase<T> Current
        {
            get { return current; }
        }

        object IEnumerator.Current
        {
            get { return current; }
        }

        public bool GoLeft()
        {
            return GoDown(false);
        }

        public bool GoRight()
        {
            return GoDown(true);
        }

        private bool GoDown(bool right)
        {
            var child = current[right];
            if (child == null)
                return false;
            path.Add(current);
            current = child;
            return true;
        }

        /// <summary>Moves to the smallest key of the tree.</summary>
        public void MoveToMin()
        {
            Reset();
            while (GoLeft())
            {
            }
        }

        /// <summary>Moves to the greatest key of the tree.</summary>
        public void MoveToMax()
        {
            Reset();
            while (GoRight())
            {
            }
        }

        /// <summary>Moves to the in-order successor.</summary>
        public bool MoveNext()
        {
            return Step(true);
        }

        /// <summary>Moves to the in-order predecessor.</summary>
        public bool MovePrevious()
        {
            return Step(false);
        }

        private bool Step(bool forward)
        {
            if (current == null)
                return false;

            // With a subtree on that side, the neighbour is its nearest node: one step that way,
            // then all the way the other way.
            if (current[forward] != null)
            {
                GoDown(forward);
                while (GoDown(!forward))
                {
                }
                return true;
            }

            // Otherwise it is the nearest ancestor reached from the other side.
            var child = current;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(path[i][!forward], child))
                {
                    current = path[i];
                    path.RemoveRange(i, path.Count - i);
                    return true;
                }
                child = path[i];
            }
            return false;
        }

        /// <summary>
        /// Moves forward until the current key is not less than <paramref name="key"/>; false when
        /// no such node follows.
        /// </summary>
        public bool AdvanceTo(T key)
        {
            while (comparer.Compare(current.Key, key) < 0)
            {
                if (!MoveNext())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Moves backward until the current key is not greater than <paramref name="key"/>; false
        /// when no such node precedes.
        /// </summary>
        public bool RetreatTo(T key)
        {
            while (comparer.Compare(current.Key, key) > 0)
            {
                if (!MovePrevious())
                    return false;
            }
            return true;
        }

        public void Reset()
        {
            path.Clear();
            current = root;
        }

        public void Dispose()
        {
            path.Clear();
            current = null;
        }
    }
}
