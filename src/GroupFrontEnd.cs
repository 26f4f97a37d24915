/*
 * Front end for the element view of one group; it forwards each row being added to its row
 * collection to the row collection of the owning grouping view's front end.
 */
using System;
using C1.LiveLinq.LiveViews;

internal class GroupFrontEnd<TSource, TKey, TElement> : ViewFrontEnd<TElement>
{
	internal GroupFrontEnd(ViewImpl<TElement> view)
		: base(view)
	{
	}

	private void SubscribeToRowAdding()
	{
		RowCollection.ViewRowAdding += (s, e) =>
		{
			(((IViewCounter)RootOp).OwnerView as GroupViewBase2<TSource, TKey, TElement>).FrontEnd.RowCollection.EnsureRow(e.Row);
		};
	}

	protected override void OnRowCollectionInitialized(EventArgs e)
	{
		var groupView = ((IViewCounter)RootOp).OwnerView as GroupViewBase2<TSource, TKey, TElement>;
		// When the root operator's owner is not a grouping view of these type arguments, it
		// returns early, so neither the subscription nor the base initialization happens.
		if (groupView == null)
			return;

		ViewFrontEnd<GroupView<TKey, TElement>> frontEnd = groupView.FrontEnd;
		// The handler reaches into the grouping view's row collection, so subscribing waits for it
		// to exist.
		if (frontEnd.RowCollectionIsInitialized)
			SubscribeToRowAdding();
		else
			frontEnd.RowCollectionInitialized += (sender, args) => SubscribeToRowAdding();

		base.OnRowCollectionInitialized(e);
	}
}
