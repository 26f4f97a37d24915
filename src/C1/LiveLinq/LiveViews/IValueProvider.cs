namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Object that exposes a single current value.
	/// </summary>
	internal interface IValueProvider
	{
		object Value { get; }
	}
}
