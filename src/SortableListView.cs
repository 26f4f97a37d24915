/*
 * Exposes a list source as a view that can be sorted by one or more properties and filtered by an
 * expression string. Sorting turns ListSortDescriptions into per-property comparers, combines them
 * and hands the result to the base view. Filtering goes through a PropertyFilter that reads
 * property values through the source list.
 */
using System;
using System.Linq;
using System.ComponentModel;
using C1;
using C1.LiveLinq;

internal class SortableListView<T0> : ListViewBase<T0>
{
	private ListSortDescriptionCollection _sorts;
	private PropertyFilter _filter;

	public SortableListView(IListSource2<T0> list) : base(list)
	{
		// The filter receives items as object and casts them to T0 before reading a property
		// through the source list.
		_filter = new PropertyFilter((x, propertyName) => list.GetPropertyValue((T0)x, propertyName));
	}

	/// <summary>
	/// The cast throws InvalidCastException if the base source is not a SortableView&lt;T0&gt;.
	/// </summary>
	public SortableView<T0> View { get { return (SortableView<T0>)base.Source; } }

	public ListSortDescriptionCollection SortDescriptions
	{
		get { return _sorts; }
		private set
		{
			_sorts = value;
		}
	}

	public PropertyDescriptor SortProperty
	{
		get
		{
			// A single property is reported only for a one-column sort; with no columns or
			// several, the result is null.
			if (SortDescriptions == null || SortDescriptions.Count != 1)
				return null;

			return SortDescriptions[0].PropertyDescriptor;
		}
	}

	public ListSortDirection SortDirection
	{
		get
		{
			if (SortDescriptions == null || SortDescriptions.Count != 1)
				return ListSortDirection.Ascending;
			else
				return SortDescriptions[0].SortDirection;
		}
	}

	public void ApplySort(ListSortDescriptionCollection sorts)
	{
		Argument.NotNull(sorts, "sorts");

		// The query is deferred, so each description becomes a comparer only when CombineComparers
		// enumerates it.
		var sortComparer = CombineComparers(
			from lsd in sorts.Cast<ListSortDescription>()
			select ListViewBase<T0>.CreateComparer(
				x => lsd.PropertyDescriptor.GetValue(x),
				lsd.PropertyDescriptor.PropertyType,
				lsd.SortDirection));
		Sort(sortComparer);
		// Stored after Sort, so a failure while building or applying the comparer leaves the
		// previous descriptions in place.
		SortDescriptions = sorts;
	}

	public void SortBy(PropertyDescriptor property, ListSortDirection direction)
	{
		Argument.NotNull(property, "property");

		var sorts = new[]
		{
			new ListSortDescription(property, direction)
		};
		ApplySort(new ListSortDescriptionCollection(sorts));
	}

	public void RemoveSort()
	{
		// Clearing the descriptions makes SortProperty and SortDirection report no sort, and
		// clearing the base comparer drops the ordering itself.
		SortDescriptions = null;
		base.Comparer = null;
	}

	public override bool CanFilter { get { return true; } }

	public override bool IsFiltered { get { return !string.IsNullOrEmpty(FilterText); } }

	public string FilterText
	{
		get { return _filter.FilterExpression; }
		set { _filter.FilterExpression = value; }
	}

	public override bool MatchesFilter(T0 item)
	{
		return _filter.IsMatch(item);
	}

	public override void ClearFilter()
	{
		FilterText = string.Empty;
	}

	public int FindValueIndex(PropertyDescriptor property, object key)
	{
		Argument.NotNull(property, "property");

		// A linear scan of the view, so it works whatever the sort order. Matching uses
		// object.Equals, so a null key matches null values.
		return Sequence.LinearSearch(View, x => object.Equals(property.GetValue(x), key));
	}
}
