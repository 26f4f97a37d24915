namespace C1.LiveLinq.LiveViews
{
	/// <summary>A row made from a row of another view.</summary>
	internal interface IRowSource
	{
		ViewRow Source { get; }
	}
}
