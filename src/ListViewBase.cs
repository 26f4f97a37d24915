/*
 * Base view over an IListSource2<T> that holds an optional sort comparer and sorts the source's
 * snapshot in place with it. The filtering and grouping members are overridable defaults that
 * report no filter, accept every item and do nothing. A view that only sorts therefore needs no
 * overrides.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using C1.LiveLinq.Comparers;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Metadata;
using C1.LiveLinq.Utils;

internal class ListViewBase<T>
{
    private IListSource2<T> _source = null;
    private IComparer<T> _comparer = null;

    public IListSource2<T> Source
    {
        get { return _source; }
        private set { _source = value; }
    }

    public int Count
    {
        get { return Source.Count; }
    }

    protected ListViewBase(IListSource2<T> source)
    {
        Source = source;
    }

    /// <summary>
    /// Builds an ascending or descending comparer on the value read by getValue, using
    /// SortErrorMode.CompareTypeNames.
    /// </summary>
    internal static IComparer<T> CreateComparer(Func<T, object> getValue, Type valueType, ListSortDirection direction)
    {
        return PropertyDescriptorExtensions.CreateValueComparer(getValue, valueType, direction == ListSortDirection.Ascending, 
                 PropertyDescriptorExtensions.SortErrorMode.CompareTypeNames);
    }

    /// <summary>
    /// No comparers gives null, which means unsorted. A single comparer is used as is, and several
    /// are combined into a CompositeComparer in the order given.
    /// </summary>
    protected IComparer<T> CombineComparers(IEnumerable<IComparer<T>> comparers)
    {
        IComparer<T>[] comparerArray = comparers.ToArray();

        if (comparerArray.Length == 0)
        {
            return null;
        }

        if (comparerArray.Length == 1)
        {
            return comparerArray.First();
        }
        else
        {
            return new ComparerExtensions.CompositeComparer<T>(comparerArray);
        }
    }

    /// <summary>
    /// Re-applies the current comparer and does nothing when the view is unsorted.
    /// </summary>
    public void Resort()
    {
        if (Comparer != null)
        {
            this.Sort(Comparer);
        }
    }

    internal void Sort(IComparer<T> comparer)
    {
        // A null comparer only clears the sort state and leaves the source untouched.
        if (comparer == null)
        {
            Comparer = null;
            return;
        }

        // The source is refreshed before sorting and reset in the finally block, so the reset
        // happens even if a comparison throws.
        Source.Refresh();

        try
        {
            // The comparer is stored before sorting, so it stays set even if QuickSort throws.
            Comparer = comparer;
            C1.LiveLinq.Algorithms.QuickSort(Source.Snapshot, Comparer);
        }
        finally
        {
            Source.Reset();
        }
    }

    public IComparer<T> Comparer
    {
        get { return _comparer; }
        protected set { _comparer = value; }
    }

    public bool IsSorted
    {
        get { return Comparer != null; }
    }

    public virtual bool CanFilter
    {
        get { return false; }
    }

    public virtual bool CanGroup
    {
        get { return false; }
    }

    public virtual bool Accepts(T item)
    {
        return true;
    }

    public virtual bool IsFiltered
    {
        get { return false; }
    }

    public virtual bool MatchesFilter(T item)
    {
        return true;
    }

    public virtual void ClearFilter()
    {
    }

    public virtual void Refresh()
    {
    }
}
