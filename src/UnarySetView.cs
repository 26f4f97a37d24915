/*
 * Holds the rows of an XML axis view as one list of NodeRow objects per parent row, keyed by that
 * parent row, plus a running total. RebuildCore fills every list from the selector without raising
 * notifications. Incremental adds from the base class go through GetRowItems, and removals go
 * through RemoveItem2 or RemoveRows, which raise Remove notifications. Enumeration walks the
 * parent lists in dictionary order, and GetCount returns the running total rather than summing the
 * lists.
 */
using System.Xml.Linq;
using C1.LiveLinq.LiveViews;
using System.Collections.Generic;

internal class UnarySetView<TParent, TItem> : XmlUnaryView<TParent, TItem>
	where TParent : XContainer
	where TItem : XObject
{
	/// <summary>
	/// Total rows across all parent lists; kept in step by RebuildCore, OnItemAdded and both
	/// removal methods.
	/// </summary>
	int count;
	Dictionary<ViewRow<TParent>, List<NodeRow<TParent, TItem>>> maintenanceItems;

	public UnarySetView( UnaryViewArguments<TParent> args, XmlAxis<TParent, TItem> fn )
		: base( args, fn )
	{
	}

	protected override void Initialize()
	{
		// Capacity is the source row count, since each parent row has at most one list.
		maintenanceItems = new Dictionary<ViewRow<TParent>, List<NodeRow<TParent, TItem>>>( Source.View.Count );
		base.Initialize();
	}

	protected override UnaryView<TParent, TItem> Clone( UnaryViewArguments<TParent> args )
	{
		// The clone gets a detached copy of the axis, because the constructor sets the axis owner
		// to the new view.
		return new UnarySetView<TParent, TItem>( args, selector.CloneDetached() );
	}

	protected override void OnItemAdded()
	{
		base.OnItemAdded();
		// Runs after the base has appended the row to a parent list and raised the Add
		// notification.
		count++;
	}

	internal override IList<NodeRow<TParent, TItem>> GetRowItems( ViewRow<TParent> parent )
	{
		List<NodeRow<TParent, TItem>> list;
		// Creates an empty list on first use, so callers can always append to the result.
		if( !maintenanceItems.TryGetValue( parent, out list ) )
			maintenanceItems[ parent ] = list = new List<NodeRow<TParent, TItem>>();
		return list;
	}

	public override bool RemoveItem2( ViewRow<TParent> parent, TItem item )
	{
		// The parent must already have a list, or the dictionary indexer throws.
		List<NodeRow<TParent, TItem>> candidates = maintenanceItems[ parent ];

		for( int i = 0; i < candidates.Count; i++ )
		{
			NodeRow<TParent, TItem> m = candidates[ i ];

			// Matches by reference, and only the first matching row is removed.
			if( ReferenceEquals( m.Item, item ) )
			{
				candidates.RemoveAt( i );
				count--;
				OnChanged( m, RowChangeType.Remove );

				return true;
			}
		}

		return false;
	}

	internal override void RemoveRows( ViewRow<TParent> parent, System.Predicate<NodeRow<TParent, TItem>> condition )
	{
		List<NodeRow<TParent, TItem>> candidates = maintenanceItems[ parent ];
		var log = new List<NodeRow<TParent, TItem>>();
		// RemoveAll returns the number removed, which is subtracted from the total; removed rows
		// are logged so notifications fire only after the list is updated.
		count -= candidates.RemoveAll( row =>
		                               {
		                               	if( condition( row ) == false )
		                               		return false;
		                               	log.Add( row );
		                               	return true;
		                               } );
		foreach( var l in log )
			OnChanged( l, RowChangeType.Remove );
	}

	public override ViewType Type
	{
		get
		{
			return ViewType.Set;
		}
	}

	protected override void RebuildCore()
	{
		// Rebuilds from scratch: the total restarts at zero and each source row gets a fresh list
		// in selector order.
		this.maintenanceItems.Clear();
		this.count = 0;

		foreach( var parentRow in this.Source.View )
		{
			var sublist = new List<NodeRow<TParent, TItem>>();

			foreach( var item in selector.Select222( parentRow.Item ) )
			{
				sublist.Add( CreateItemRow( parentRow, item ) );
				count++;
			}

			// Add throws if the source yields the same parent row twice.
			maintenanceItems.Add( parentRow, sublist );
		}
	}

	protected override System.Collections.Generic.IEnumerator<ViewRow<TItem>> GetEnumeratorCore()
	{
		// Initialization must happen before the dictionary is read.
		EnsureInitialized( true );

		foreach( var parentRows in maintenanceItems.Values )
			foreach( var item in parentRows )
				yield return item;
	}

	protected override int GetCount()
	{
		return count;
	}
}
