namespace C1.LiveLinq.LiveViews.Transformation
{
	/// <summary>
	/// A cache that a binding visitor may consult while it describes member bindings.
	/// </summary>
	internal interface IMemberBindingDescriber
	{
	}
}
