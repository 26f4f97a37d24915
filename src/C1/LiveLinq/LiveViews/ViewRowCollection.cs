/*
 * Typed row collection for a view. It takes its root operation and row indexes from the front end,
 * and it lazily creates one RowCollectionView over itself, which serves as its rows. Any change to
 * the sort descriptions marks the collection unordered. The first change the view reports while
 * NoItemProperties is set clears that flag and reloads the view.
 */
using System.ComponentModel;
using System.Collections.Specialized;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Utils.DataBinding;

namespace C1.LiveLinq.LiveViews
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ViewRowCollection<T> : ViewRowCollection
	{
		internal readonly ViewFrontEnd<T> FrontEnd;

		private ViewImpl<T> RootOp
		{
			get { return FrontEnd.RootOp; }
		}

		public ViewRowCollection(ViewFrontEnd<T> frontEnd)
			: base(frontEnd.RootOp)
		{
			FrontEnd = frontEnd;

			((INotifyCollectionChanged)SortDescriptions).CollectionChanged += delegate { Unordered = true; };

			Construct();
		}

		public override IndexCollection<ViewRow> Indexes => FrontEnd.RowIndexes;

		private RowCollectionView<T> _collectionView;

		private RowCollectionView<T> CollectionView
		{
			get
			{
				// The view is created on first access, which Construct triggers from the
				// constructor.
				return _collectionView ?? (_collectionView = CreateCollectionView());
			}
		}

		private void Construct()
		{
			CollectionView.Changed += delegate (object s, SourceChangeEventArgs<ViewRow> e)
			{
				if (NoItemProperties)
				{
					NoItemProperties = false;
					Rebuild();
				}
			};
		}

		public virtual RowCollectionView<T> CreateCollectionView()
		{
			return new RowCollectionView<T>(this);
		}

		internal override C1CollectionView<ViewRow> _rows => CollectionView;

		internal override void Rebuild()
		{
			CollectionView.Reload(false);
		}
	}
}
