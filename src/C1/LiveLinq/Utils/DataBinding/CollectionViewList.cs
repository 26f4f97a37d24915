/*
 * Presents an ICollectionView as a non-generic IList. Reads enumerate the view, so positions and
 * order are those of the view with its sorting and filtering applied. Writes go through Mutate,
 * either to the view itself when it is an IList or else to its SourceCollection when that is an
 * IList. Because a view position can differ from the target list's position, RemoveAt and the
 * indexer setter first fetch the item and then locate it in the target list. A null Base behaves
 * as an empty, read-only list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace C1.LiveLinq.Utils.DataBinding
{
    using ICL = IEnumerator;

    /// <summary>
    /// Implements System.Collections.Generic.IList for System.ComponentModel.ICollectionView.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class CollectionViewList : IList
    {
        /// <summary>
        /// Prefers the view itself and falls back to its source collection; returns null when
        /// neither is an IList.
        /// </summary>
        private IList GetIList()
        {
            if (Base != null)
            {
                var list = (Base as IList) ?? (Base.SourceCollection as IList);
                if (list != null)
                {
                    return list;
                }
            }
            return null;
        }
        /// <summary>
        /// Runs a change against the list GetIList finds, and throws InvalidOperationException when
        /// there is none.
        /// </summary>
        private void Mutate(Action<IList> action)
        {
            var list = GetIList();
            if (list != null)
            {
                action(list);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Create a new IList instance that delegates to a ICollectionView.
        /// </summary>
        /// <param name="base"></param>
        public CollectionViewList(ICollectionView @base)
        {
            Base = @base;
        }

        public int Add(object value)
        {
            // The returned index is where the item shows up in the view after adding, which with
            // sorting need not be the end.
            Mutate(l => l.Add(value));
            return IndexOf(value);
        }

        public void Clear()
        {
            Mutate(l => l.Clear());
        }

        public bool Contains(object value)
        {
            if (Base == null)
            {
                return false;
            }
            return Base.Contains(value);
        }

        public int IndexOf(object value)
        {
            return Sequence.IndexOf(this.Seq, x => Object.Equals(x, value));
        }

        public void Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        public bool IsFixedSize
        {
            get
            {
                IList list = GetIList();
                return list == null || list.IsFixedSize;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                IList list = GetIList();
                return list == null || list.IsReadOnly;
            }
        }

        public void Remove(object value)
        {
            Mutate(l => l.Remove(value));
        }

        public void RemoveAt(int index)
        {
            // The item is taken by view position, then checked in the target list by reference;
            // for example, a sorted view showing B at 0 while the source holds B at 2 finds l[0]
            // is not B, looks B up and removes at 2.
            var item = this[index];
            Action<IList> a = l =>
            {
                if (index >= l.Count || l[index] != item)
                {
                    index = l.IndexOf(item);
                }
                l.RemoveAt(index);
            };
            Mutate(a);
        }

        public object this[int index]
        {
            get
            {
                // Reached by enumerating the view, so each access walks past index items.
                return this.Seq.ElementAt(index);
            }
            set
            {
                var item = this[index];
                Action<IList> a = l =>
                {
                    // Same remapping as RemoveAt: the item seen at the view position is located in
                    // the target list before assigning there.
                    if (l[index] != item)
                    {
                        index = l.IndexOf(item);
                    }
                    l[index] = value;
                };
                Mutate(a);
            }
        }

        public void CopyTo(Array array, int index)
        {
            CollectionExtensions.CopyToArray(this.Seq.ToList(), array, index);
        }

        public int Count
        {
            get
            {
                // Uses the view's own count when it is an ICollection; otherwise it counts by
                // enumerating.
                var collection = Base as ICollection;
                if (collection != null)
                {
                    return collection.Count;
                }
                else
                {
                    return this.Seq.Count();
                }
            }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public object SyncRoot
        {
            get { return true; }
        }

        public ICL GetEnumerator()
        {
            return this.Seq.GetEnumerator();
        }

        /// <summary>
        /// Empty when Base is null, which makes Count, IndexOf, CopyTo and enumeration act as for
        /// an empty list.
        /// </summary>
        private IEnumerable<object> Seq
        {
            get
            {
                if (Base == null)
                {
                    return Enumerable.Empty<object>();
                }
                return Base.Cast<object>();
            }
        }

        public ICollectionView Base { get; set; }
    }
}
