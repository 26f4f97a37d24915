namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Marks an object whose value of type T can be kept raw and converted back to T.
	/// </summary>
	internal interface IConvertibleValue<T>
	{
	}
}
