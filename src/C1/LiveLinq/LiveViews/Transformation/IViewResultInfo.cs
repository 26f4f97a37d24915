using System.ComponentModel;

namespace C1.LiveLinq.LiveViews.Transformation
{
	/// <summary>
	/// Tells whether the results of a view or transformation keep references to its arguments.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public interface IArgRefPreservation
	{
		bool IsResultPreservesArgRef { get; }

		bool DoesResultPreserveArgRef(PropertyPath subPath);
	}

	/// <summary>
	/// Describes the items a view produces: their properties and where each property's value comes from.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public interface IViewResultInfo : IArgRefPreservation
	{
		ExpressionBinding GetBindingOf(PropertyPath path);

		PropertyDescriptorCollection CreateItemPropertiesOf(PropertyPath path);
	}
}
