/*
 * Base for live views that map each row of a source view of XML containers to the objects an
 * XmlAxis selects from it, such as child elements or attributes. Storage of the per-parent rows is
 * left to subclasses through GetRowItems, RemoveItem2 and RemoveRows. ProcessLog turns source row
 * changes into adds, removals or rebuilds of a parent's rows, and passes finer node changes to the
 * axis through Handle. If the source view type lacks LiveViewMarkerAttribute, per-row
 * subscriptions report parent changes instead. Edits go back to the XML tree: AddNewCore appends
 * to the last parent, while Delete and Clear detach or remove the selected objects.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;
using System.ComponentModel;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Xml;
using C1.LiveLinq.Optimization.LogicalOperators;

[LiveViewMarker]
internal abstract class XmlUnaryView<T0, T1> : UnaryView<T0, T1>
	where T0 : XContainer
	where T1 : XObject
{
	/// <summary>
	/// Const false, so every Trace.WriteLineIf call here writes nothing.
	/// </summary>
	const bool loggingEnabled = false;

	protected readonly XmlAxis<T0, T1> selector;

	/// <summary>
	/// Stays null when the source view type carries LiveViewMarkerAttribute; otherwise it is
	/// created in Initialize.
	/// </summary>
	RowSubscriptions<T0> _subscriptions;

	abstract internal IList<NodeRow<T0, T1>> GetRowItems( ViewRow<T0> parent );
	abstract public Boolean RemoveItem2( ViewRow<T0> parent, T1 item );
	abstract internal void RemoveRows( ViewRow<T0> parent, Predicate<NodeRow<T0, T1>> condition );

	/// <summary>
	/// True when no subscriptions were created, meaning the source is itself a marked view whose
	/// change log is trusted for Modify changes.
	/// </summary>
	private Boolean SourceItemsDiscovered
	{
		get
		{
			EnsureInitialized( false );
			return _subscriptions == null;
		}
	}

	public override OperatorType OpType
	{
		get
		{
			return OperatorType.Other;
		}
	}

	/// <summary>
	/// The axis is bound to this view, so each view needs its own axis instance.
	/// </summary>
	protected XmlUnaryView( UnaryViewArguments<T0> args, XmlAxis<T0, T1> fn )
		: base( args.WithDestroyOrder() )
	{
		selector = fn;
		fn.OwnerView = this;
	}

	protected override void Initialize()
	{
		// The inherit flag is true, so a marker on a base type of the source view also counts.
		if( Source.View.GetType().IsDefined( typeof( LiveViewMarkerAttribute ), true ) == false )
		{
			_subscriptions = new RowSubscriptions<T0>( this.OnParentRowChanged );
		}
		base.Initialize();
	}

	/// <summary>
	/// Flattens the source: for each parent item, in order, yields what the axis selects from it.
	/// </summary>
	protected override IEnumerable<T1> CreateQuery()
	{
		foreach( var sourceItem in Source.View.AsItems() )
		{
			foreach( var resultItem in selector.Select222( sourceItem ) )
			{
				yield return resultItem;
			}
		}
	}

	public override bool IsDeletedStateAvailable
	{
		get
		{
			return true;
		}
	}

	protected override PropertyDescriptorCollection CreateItemPropertyCollection()
	{
		return PropertyDescriptorCollection.Empty;
	}

	protected override IEnumerable<PropertyDescriptor> GetPropertiesOfNestedCollectionCore( PropertyPath propertyPath )
	{
		return null;
	}

	internal NodeRow<T0, T1> CreateItemRow( ViewRow<T0> parent, T1 item )
	{
		return new NodeRow<T0, T1>( parent, item, this );
	}

	public void AddRow( ViewRow<T0> parent )
	{
		AddRows( parent, selector.Select222( parent.Item ) );
	}

	public void AddRows( ViewRow<T0> parent, IEnumerable<T1> items )
	{
		var maintenance = GetRowItems( parent );
		Trace.WriteLineIf( loggingEnabled, "Adding nodes to {0}", parent );
		Trace.IncrementIndent();
		foreach( var item in items )
		{
			Trace.WriteLineIf( loggingEnabled, "{0}", item );
			AddItem( maintenance, parent, item );
		}
		Trace.DecrementIndent();
	}

	public void AddItem( ViewRow<T0> parent, T1 item )
	{
		Trace.WriteLineIf( loggingEnabled, "Adding node to {0}: {1}", parent, item );
		AddItem( GetRowItems( parent ), parent, item );
	}

	/// <summary>
	/// The index is the row's position within its parent's list, not in the whole view; with two
	/// rows already there it is 2. OnItemAdded runs after the notification.
	/// </summary>
	void AddItem( ICollection<NodeRow<T0, T1>> maintenance, ViewRow<T0> parent, T1 item )
	{
		NodeRow<T0, T1> viewRow = CreateItemRow( parent, item );

		var index = maintenance.Count;
		maintenance.Add( viewRow );

		OnChanged( viewRow, RowChangeType.Add, index );
		OnItemAdded();
	}

	protected virtual void OnItemAdded()
	{ }

	/// <summary>
	/// Removes only rows whose innerRow is this exact parent row instance.
	/// </summary>
	void RemoveParentItems( ViewRow<T0> parent )
	{
		RemoveRows( parent, row => ReferenceEquals( row.innerRow, parent ) );
	}

	/// <summary>
	/// Linear search by reference; returns null with index -1 when absent. For list-backed
	/// subclasses the lookup can create an empty list.
	/// </summary>
	internal NodeRow<T0, T1> FindItem( ViewRow<T0> parent, T1 item, out int index )
	{
		var candidates = GetRowItems( parent );

		for( var i = 0; i < candidates.Count; i++ )
		{
			if( ReferenceEquals( candidates[ i ].Item, item ) )
			{
				index = i;
				return candidates[ i ];
			}
		}

		index = -1;
		return null;
	}

	protected void FlushMaintenance()
	{
		if( _subscriptions != null )
		{
			_subscriptions.UnsubscribeAll();
		}
	}

	/// <summary>
	/// Phase5 is not produced by ToChangeKind, so it marks a full refresh, as raised by
	/// OnRowUnpinning; other phases go to the axis.
	/// </summary>
	private void OnParentRowChanged( ViewRow<T0> parent, NodeChange change )
	{
		if( change.Kind == ExpressionPhase.Phase5 )
		{
			RefreshRow( parent );
		}
		else
		{
			selector.Handle( parent, change );
		}
	}

	protected void RefreshRow( ViewRow<T0> parent )
	{
		// Old rows are removed before the children are selected again, so none are listed twice.
		RemoveParentItems( parent );
		AddRow( parent );
	}

	private void ApplyChange( RowChange<T0> sourceChange, NodeChange change )
	{
		switch( sourceChange.Type )
		{
			case RowChangeType.Add:
				AddRow( sourceChange.Row );
				if( _subscriptions != null )
				{
					_subscriptions.Subscribe( sourceChange.Row );
				}
				break;
			case RowChangeType.Modify:
				// Without a marked source, parent modifications already arrive through the
				// subscription callback, so they are ignored here.
				if( SourceItemsDiscovered )
				{
					OnParentRowChanged( sourceChange.Row, change );
				}
				break;
			// Subscriptions are left as they are, because the row object itself stays the same.
			case RowChangeType.Replace:
				RemoveParentItems( sourceChange.Row );
				AddRow( sourceChange.Row );
				break;
			case RowChangeType.Remove:
				RemoveParentItems( sourceChange.Row );
				if( _subscriptions != null )
				{
					_subscriptions.Unsubscribe( sourceChange.Row );
				}
				break;
			case RowChangeType.Reset:
				Rebuild();
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	protected virtual void AssignOrdinal( ViewRow<T1> row, ref int ordinal )
	{
	}

	private RowChange<T1> CreateModifyChange( ViewRow<T1> row, NodeChange change, int? oldOrdinal )
	{
		// Without an old ordinal the change carries -1 unless AssignOrdinal, called only when
		// ordinals are provided, sets one.
		int ordinal = oldOrdinal ?? -1;
		if( _provideItemOrdinals )
		{
			AssignOrdinal( row, ref ordinal );
		}
		return new RowChange<T1>( row, RowChangeType.Modify, ordinal, change );
	}

	internal void NotifyChange( ViewRow<T1> row, NodeChange change, int? oldOrdinal )
	{
		var rowChange = CreateModifyChange( row, change, oldOrdinal );
		this.OnChanged( rowChange );
	}

	protected override void ProcessLog( SourceChanges<T0> sourceRowChangeLog )
	{
		Trace.WriteLineIf( loggingEnabled, "Change log size: {0}", sourceRowChangeLog.Count );
		Trace.IncrementIndent();
		foreach( var sourceChange in sourceRowChangeLog )
		{
			Trace.WriteLineIf( loggingEnabled, "Row change: " + sourceChange );
			// A FlatItemList holds several node changes for one row. It is collapsed by
			// ChangeAccumulator only for marked sources; otherwise the info is taken as one
			// NodeChange, which may be null.
			var changeLog = sourceChange.AdditonalInfo as FlatItemList;

			if( changeLog == null || SourceItemsDiscovered == false )
			{
				var singleChange = sourceChange.AdditonalInfo as NodeChange;
				ApplyChange( sourceChange, singleChange );
				continue;
			}

			var aggregatedChanges = ChangeAccumulator.Accumulate( changeLog );
			Trace.WriteAllIf( loggingEnabled, "Change log", changeLog );
			Trace.WriteAllIf( loggingEnabled, "Collapsed change log", aggregatedChanges );

			foreach( var singleChange in aggregatedChanges )
			{
				ApplyChange( sourceChange, singleChange );
			}
		}
		Trace.DecrementIndent();
	}

	/// <summary>
	/// The item of the last non-null source row, or null when there is none.
	/// </summary>
	T0 LastOrDefault()
	{
		var lastRowOrDefault = Source.View.LastOrDefault( x => x != null );
		return ( lastRowOrDefault == null ) ? null : lastRowOrDefault.Item;
	}

	public override bool CanAddNew
	{
		get
		{
			// A new item needs an axis that supports positions and either an existing parent or a
			// source that can create one.
			return selector.SupportsPositions && ( LastOrDefault() != null || Source.View.CanAddNew );
		}
	}

	protected override void AddNewCore( ItemAddingOutput args )
	{
		var last = LastOrDefault();

		if( last == null )
		{
			// With no parent yet, a new primary row is first added to the source.
			last = Source.AddNewTakePrimary( args ).Item;
			if( last == null )
			{
				throw new InvalidOperationException( EMLiveViews.Xml_AdditionTargetIsNull );
			}
		}

		var item = selector.CreateNew();

		last.Add( item );

		// Cancelling the add detaches the new object from the tree again.
		args.Cancel += () =>
		               item.Detach();
	}

	/// <inheritdoc/>
	public override bool CanDelete
	{
		get
		{
			return true;
		}
	}

	public override void Delete( ViewRow item )
	{
		( (ViewRow<T1>) item ).Item.Detach();
	}

	public override bool CanClear
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	/// Clears the view by removing all parents' content.
	/// </summary>
	public override void Clear()
	{
		using( DeferMaintenance() )
		{
			foreach( var element in Source.View )
			{
				// The axis removes its selected objects from each parent item while maintenance is
				// deferred.
				selector.RemoveSelected2( element.Item );
			}
		}

		// If maintenance is still deferred after the scope, the rows are rebuilt directly from the
		// tree.
		if( DeferredMaintenance )
		{
			Rebuild();
		}
	}

	internal override void OnRowUnpinning( ViewRow item )
	{
		var row = item as NodeRow<T0, T1>;
		// The row is expected to be a NodeRow; the Phase5 change makes the view refresh that row's
		// parent.
		var log = new NodeChange( row.Item, ExpressionPhase.Phase5 );
		NotifyChange( row, log, null );
	}
}
