namespace C1.LiveLinq.LiveViews
{
	/// <summary>A view that only counts or groups rows of another view, its owner.</summary>
	internal interface IViewCounter
	{
		ViewImpl OwnerView { get; }
	}
}
