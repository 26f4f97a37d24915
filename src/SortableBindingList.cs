/*
 * Adds single-property sorting to BindingList. ApplySortCore records the property and direction,
 * sorts the underlying Items in place with a comparer built for that property, and raises a Reset.
 * IsSorted simply reflects whether a sort property is recorded.
 */
using System.Collections.Generic;
using System.ComponentModel;
using C1.LiveLinq;
using C1.LiveLinq.Metadata;

internal class SortableBindingList<T> : BindingList<T>
{
	private PropertyDescriptor sortProperty;

	private ListSortDirection direction;

	protected override bool SupportsSortingCore
	{
		get
		{
			return true;
		}
	}

	protected override ListSortDirection SortDirectionCore
	{
		get
		{
			return direction;
		}
	}

	protected override PropertyDescriptor SortPropertyCore
	{
		get
		{
			return sortProperty;
		}
	}

	protected override bool IsSortedCore
	{
		get
		{
			return (sortProperty != null);
		}
	}

	protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection dir)
	{
		sortProperty = prop;
		direction = dir;
		IComparer<T> comparer = PropertyDescriptorExtensions.CreateComparerForProperty<T>(prop, dir == ListSortDirection.Ascending, PropertyDescriptorExtensions.SortErrorMode.CompareTypeNames);

		// Sorts Items directly, then raises a reset so bound controls refresh.
		Algorithms.QuickSort(Items, comparer);
		OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
	}

	protected override void RemoveSortCore()
	{
		// Only forgets the property, so IsSorted becomes false; items keep their current order.
		sortProperty = null;
	}
}
