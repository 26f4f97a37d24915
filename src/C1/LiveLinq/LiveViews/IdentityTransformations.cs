using C1.LiveLinq.LiveViews.Transformation;

namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Gives transformations that return their argument unchanged.
	/// </summary>
	internal static class IdentityTransformations<T>
	{
		/// <summary>
		/// A new instance on each read: a view takes ownership of its transformation, so one instance
		/// cannot serve two views.
		/// </summary>
		public static UnaryTransformation<T, T> Instance
		{
			get { return new UnaryTransformation<T, T>(IdentitySelector<T>.Identity, null, false); }
		}
	}
}
