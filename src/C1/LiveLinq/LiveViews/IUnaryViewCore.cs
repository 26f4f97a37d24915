using System.ComponentModel;
using C1.LiveLinq.LiveViews.Transformation;

namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// The grouping view behind group views: it keys the rows of its source and maintains, builds
	/// and describes the groups for them.
	/// </summary>
	internal interface IUnaryViewCore<TSource, TKey, TElement>
	{
		ViewArgument<TSource> Source { get; }

		UnaryTransformation<TSource, TElement> Transform { get; }

		ListenerTracker Tracker { get; }

		ViewRowPropertyDescriptorCollection RowProperties { get; }

		PropertyDescriptorCollection Descriptors { get; }

		ViewRowPropertyDescriptor CurrentPropertyDescriptor { get; }

		bool IsDeletedStateAvailable { get; }

		/// <summary>The group key of a source item.</summary>
		TKey CreateRow22(TSource a);

		void RefreshState();

		bool Maintain(bool force = false);

		void Rebuild();

		void RebuildRecursive();

		bool EnsureInitialized(bool build);

		void OnExpectedToBeLoaded();
	}
}
