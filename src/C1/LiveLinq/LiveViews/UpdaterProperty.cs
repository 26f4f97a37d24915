/*
 * Converts between row-level and source-level change types and describes a view-row property that
 * can be written back. Replace collapses to Modify, so a round trip of Replace comes back as
 * Modify. UpdaterProperty holds a property path plus an optional binding and source property. A
 * write either recurses into the source property against the source row or sets the row's item
 * through the path's descriptor, inside a transaction scope of the row's view.
 */
using System;
using System.ComponentModel;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;

internal static class ChangeTypeConversions
{
	public static SourceChangeType ToSourceChangeType(this RowChangeType changeType)
	{
		switch (changeType)
		{
			case RowChangeType.Add:
				return SourceChangeType.Add;
			case RowChangeType.Replace:
			case RowChangeType.Modify:
				return SourceChangeType.Modify;
			case RowChangeType.Remove:
				return SourceChangeType.Remove;
			case RowChangeType.Reset:
				return SourceChangeType.Reset;
			default:
				// Values outside the four cases throw instead of mapping to a default.
				throw new System.ArgumentOutOfRangeException("changeType");
		}
	}

	public static RowChangeType ToRowChangeType(this SourceChangeType changeType)
	{
		switch (changeType)
		{
			case SourceChangeType.Add:
				return RowChangeType.Add;
			case SourceChangeType.Modify:
				return RowChangeType.Modify;
			case SourceChangeType.Remove:
				return RowChangeType.Remove;
			case SourceChangeType.Reset:
				return RowChangeType.Reset;
			default:
				throw new System.ArgumentOutOfRangeException("changeType");
		}
	}

	public static void Swap<T>(ref T first, ref T second)
	{
		var temp = first;
		first = second;
		second = temp;
	}
}

namespace C1.LiveLinq.LiveViews
{
	using Transformation;

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class UpdaterProperty
	{
		public Transformation.PropertyBinding Binding { get; set; }

		UpdaterProperty sourceProperty;
		public UpdaterProperty SourceProperty
		{
			get
			{
				return this.sourceProperty;
			}
			set
			{
				this.sourceProperty = value;
			}
		}

		public bool IsViewStored
		{
			get
			{
				// True only when the property was not marked unstored and has neither a binding
				// nor a source property.
				return !this.unstored && this.Binding == null && this.SourceProperty == null;
			}
		}

		bool unstored;
		public void MakeNotViewStored()
		{
			this.unstored = true;
		}

		public PropertyDescriptor Descriptor
		{
			get { return this.Path.AsProperty(); }
		}

		public PropertyPath Path { get; private set; }

		/// <summary>
		/// Set true by the constructor and false only by MakeNotUpdatable, so the change is
		/// one-way.
		/// </summary>
		public bool CanBeUpdated { get; private set; }

		public void MakeNotUpdatable()
		{
			this.CanBeUpdated = false;
		}

		public UpdaterProperty(PropertyPath path)
		{
			this.Path = path;
			this.CanBeUpdated = true;
		}

		/// <summary>
		/// Writes a value of this property of <paramref name="row"/>: through the source property to the
		/// row this row was made from, or, when the view stores the property, to the row's item.
		/// </summary>
		internal void SetValue(ViewRow row, object value)
		{
			// Each level of a source-property chain checks its own flag, so any non-updatable link
			// stops the write.
			if (!this.CanBeUpdated)
				throw new InvalidOperationException(EMLiveViews.Row_IsNotUpdatable);
			// The scope spans the recursive write, and each nested call opens a scope on its own
			// row's view.
			using (row.OwnerView.TransactionScope())
			{
				if (this.SourceProperty != null)
					this.SourceProperty.SetValue(row.GetSourceRow(), value);
				else
					this.Descriptor.SetValue(row.ValueInternal, value);
			}
		}

		public override string ToString()
		{
			var sb = Descriptor.ToString();

			if (!this.CanBeUpdated)
				sb += " not updatable";

			return sb;
		}
	}

}
