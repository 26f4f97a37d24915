namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// An item that knows the view row it belongs to, so that reads and edits go through the row.
	/// </summary>
	public interface IViewRowItem
	{
		/// <summary>Gets the view row holding this item, or null when the item is not in a view.</summary>
		ViewRow GetRow();
	}
}
