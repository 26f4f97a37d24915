namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Tells whether rows of a view can be inserted into and deleted from its arguments.
	/// </summary>
	internal interface IRowValidator<T>
	{
		bool CanInsert { get; }

		bool CanDelete { get; }
	}
}
