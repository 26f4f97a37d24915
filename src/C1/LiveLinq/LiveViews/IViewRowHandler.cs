namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Handles a change reported below the item of a view row.
	/// </summary>
	internal interface IViewRowHandler<T>
	{
		void Handle(ViewRow<T> row, NodeChange change);
	}
}
