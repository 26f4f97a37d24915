namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// A live view whose rows are kept sorted by the keys given to
	/// <see cref="View{T}.OrderBy{TKey}"/> or <see cref="View{T}.OrderByDescending{TKey}"/>.
	/// </summary>
	public class OrderedView<T> : View<T>
	{
		internal OrderedView(SortedView<T> view)
			: base(view)
		{
		}
	}
}
