using System.ComponentModel;

namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// A row property that knows the item property it wraps and the updater its edits go through.
	/// </summary>
	internal interface IUpdatableProperty
	{
		PropertyDescriptor Descriptor { get; }

		UpdaterProperty Updater { get; }

		int Ordinal { get; set; }

		bool IsReadOnly { get; }

		IUpdatableProperty WithReadOnly(bool readOnly);
	}
}
