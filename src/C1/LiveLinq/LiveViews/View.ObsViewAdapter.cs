/*
 * Exposes one root view operator through lazily built adapters: typed and untyped observable
 * sources, a row collection and two index collections. The constructor builds the typed adapter
 * first and then a materialized, event-silent list projected from it. The other adapters are
 * created on first read and cached in fields. Index collections are wired so that adding an index
 * registers its definition as a listener on the root operator, and any other index change removes
 * it.
 */
using System;
using System.Collections.Generic;

namespace C1.LiveLinq.LiveViews {
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class ViewFrontEnd<T> {
		/// <summary>
		/// Null until ObservableItems is first read, then reused on every later read.
		/// </summary>
		IObservableSource<T> _observableItems;
		/// <summary>
		/// Null until UntypedObservableRootOp is first read.
		/// </summary>
		IObservableSource<ViewRow> _untypedObservableRootOp;
		/// <summary>
		/// Null until RowCollection is first read; IsRowCollectionInitialized and
		/// RowCollectionIsInitialized both test this field.
		/// </summary>
		ViewRowCollection<T> _rowCollection;
		private Indexing.IndexCollection<ViewRow> _rowIndexes;
		private Indexing.IndexCollection<T> _itemIndexes;

		internal ViewImpl<T> RootOp { get; private set; }
		internal IObservableSource<ViewRow<T>> ObservableRootOp { get; private set; }
		internal ListProjection<ViewRow<T>, ViewRow<T>> MaterializedRows { get; private set; }

		internal IObservableSource<T> ObservableItems {
			get {
				if (_observableItems == null)
					_observableItems = new ViewItemSourceAdapter<T>(RootOp, true);
				return _observableItems;
			}
		}

		internal IObservableSource<ViewRow> UntypedObservableRootOp {
			get {
				if (_untypedObservableRootOp == null)
					_untypedObservableRootOp = new UntypedViewAdapter<T>(RootOp, true);
				return _untypedObservableRootOp;
			}
		}

		public ViewFrontEnd(ViewImpl<T> rootOp) {
			RootOp = rootOp;
			// RootOp must be assigned before this line, and ObservableRootOp before the next,
			// because CreateMaterializedList projects from ObservableRootOp.
			ObservableRootOp = new ViewAdapter<T>(RootOp, true);
			MaterializedRows = CreateMaterializedList(OrderMode.FromViewOrder(RootOp.OrderForNewOperators));
		}

		internal ListProjection<ViewRow<T>, ViewRow<T>> CreateMaterializedList(OrderMode order) {
			// The root operator is initialized before the projection is built over
			// ObservableRootOp and attached.
			RootOp.EnsureInitialized();
			var ret = new ListProjection<ViewRow<T>, ViewRow<T>>(
				ObservableRootOp,
				IdentitySelector<ViewRow<T>>.Identity,
				IdentitySelector<ViewRow<T>>.Identity,
				order,
				true);
			// RaiseEvents is cleared before Attach, so the list is already silent when it
			// attaches.
			ret.RaiseEvents = false;
			ret.Attach();
			return ret;
		}

		public View<T> ItemWrapper {
			get {
				return RootOp.Wrapper;
			}
		}

		internal ViewRowCollection<T> RowCollection {
			get {
				if (_rowCollection == null) {
					// The event fires only on the read that creates the collection; later reads
					// return the cached instance without raising it.
					_rowCollection = RootOp.Wrapper.CreateRowCollection();
					OnRowCollectionInitialized(EventArgs.Empty);
				}
				return _rowCollection;
			}
		}

		internal bool IsRowCollectionInitialized {
			get {
				return _rowCollection != null;
			}
		}

		internal event EventHandler RowCollectionInitialized;
		protected virtual void OnRowCollectionInitialized(EventArgs e) {
			var h = RowCollectionInitialized;
			if (h != null)
				h(this, e);
		}

		internal bool RowCollectionIsInitialized {
			get {
				return _rowCollection != null;
			}
		}

		private void WireIndexCollection<TIndexed>(Indexing.IndexCollection<TIndexed> indexCollection) {
			// Only IndexChangeType.Added registers the definition; every other change type removes
			// it from the root operator's listeners.
			indexCollection.IndexChanged += (s, e) => {
				if (e.ChangeType == IndexChangeType.Added) {
					RootOp.Listeners.AddListener(e.Definition);
				} else {
					RootOp.Listeners.RemoveListener(e.Definition);
				}
			};
		}

		internal Indexing.IndexCollection<ViewRow> RowIndexes {
			get {
				if (_rowIndexes == null) {
					// Row indexes are built over the untyped ViewRow adapter, so they index rows
					// rather than items.
					_rowIndexes = new Indexing.IndexCollection<ViewRow>(UntypedObservableRootOp);
					WireIndexCollection<ViewRow>(_rowIndexes);
				}
				return _rowIndexes;
			}
		}

		internal Indexing.IndexCollection<T> ItemIndexes {
			get {
				if (_itemIndexes == null) {
					// Item indexes are built over the item adapter, so they index values of T.
					_itemIndexes = new Indexing.IndexCollection<T>(ObservableItems);
					WireIndexCollection<T>(_itemIndexes);
				}
				return _itemIndexes;
			}
		}
	}
}
