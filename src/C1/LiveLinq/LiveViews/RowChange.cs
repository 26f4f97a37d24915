/*
 * Describes one change to a view row (add, remove, modify, replace or reset) as a value with
 * read-only fields, and turns it into the event shapes that listeners consume. The With methods
 * return the same instance when nothing differs and a new copy otherwise. ToEventArgs,
 * ToUntypedRowEventArgs and ToItemEventArgs map Reset to the shared Reset args. The Raise methods
 * call a handler directly. For a Replace, AdditonalInfo holds the replaced item, which
 * AlternativeItem casts back to T.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;

namespace C1.LiveLinq.LiveViews
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class RowChange<T>
	{
		/// <summary>
		/// The row that has changed by adding, modifying, or removing.
		/// </summary>
		public readonly ViewRow<T> Row;

		/// <summary>
		/// Information about the changed row like previous item associated with the row.
		/// </summary>
		public readonly object AdditonalInfo;

		public readonly RowChangeType Type;
		public readonly int Ordinal;

		/// <summary>
		/// Only meaningful when AdditonalInfo holds an item, as CreatePerformed sets for a Replace
		/// and From sets for a Remove; with a value-type T, a null AdditonalInfo fails to unbox.
		/// </summary>
		public T AlternativeItem { get { return (T)AdditonalInfo; } }

		/// <summary>
		/// For a Modify or Replace, the item the row held before the edit: the replaced item for a
		/// Replace, the row's own item for a Modify.
		/// </summary>
		internal T ItemBeforeEdit { get { return Type == RowChangeType.Replace ? AlternativeItem : Row.Item; } }

		/// <summary>
		/// An ordinal of -1 is the default and is what ModifyRow and the change log's past changes
		/// use.
		/// </summary>
		public RowChange(ViewRow<T> row, RowChangeType type, int ordinal = -1, object additionalInfo = null)
		{
			Row = row;
			Type = type;
			Ordinal = ordinal;
			AdditonalInfo = additionalInfo;
		}

		public RowChange<T> WithOrdinal(int ordinal)
		{
			return Ordinal == ordinal ? this : new RowChange<T>(Row, Type, ordinal, AdditonalInfo);
		}

		public RowChange<T> WithType(RowChangeType type, object additionalInfo = null)
		{
			// AdditonalInfo is compared by object reference, so two separately boxed equal values
			// still give a new instance; leaving additionalInfo out clears any existing info.
			return Type == type && AdditonalInfo == additionalInfo
				? this
				: new RowChange<T>(Row, type, Ordinal, additionalInfo);
		}

		public RowChange<T> WithAdditionalInfo(object additionalInfo)
		{
			return AdditonalInfo == additionalInfo ? this : new RowChange<T>(Row, Type, Ordinal, additionalInfo);
		}

		public SourceChangeEventArgs<ViewRow<T>> ToEventArgs()
		{
			// The shared Reset change has a null Row, so it maps to the shared Reset args instead
			// of building row args.
			return Type == RowChangeType.Reset ? SourceChangeEventArgs<ViewRow<T>>.Reset : new RowChangeEventArgs<ViewRow<T>>(this);
		}

		public SourceChangeEventArgs<ViewRow> ToUntypedRowEventArgs()
		{
			return Type == RowChangeType.Reset ? SourceChangeEventArgs<ViewRow>.Reset : new RowChangeEventArgs<ViewRow>(this);
		}

		/// <summary>
		/// Carries the originating RowChange as Details, so a handler can recover the full change,
		/// including AdditonalInfo that the base args lack.
		/// </summary>
		internal class RowChangeEventArgs<TRow> : SourceChangeEventArgs<TRow> where TRow : ViewRow
		{
			RowChange<T> changeInfo;
			public override object Details { get { return ChangeInfo; } set { ChangeInfo = (RowChange<T>)value; } }
			public RowChange<T> ChangeInfo { get { return changeInfo; } private set { changeInfo = value; } }

			public RowChangeEventArgs(TRow row, SourceChangeType changeType, int ordinal, RowChange<T> change) : base(row, changeType, ordinal)
			{
				this.ChangeInfo = change;
			}

			/// <summary>
			/// A Replace is reported as Modify here; if the row is not a TRow, the args get a null
			/// row.
			/// </summary>
			public RowChangeEventArgs(RowChange<T> change) : this(change.Row as TRow, change.Type.ToSourceChangeType(), change.Ordinal, change)
			{
			}
		}

		public SourceChangeEventArgs<T> ToItemEventArgs()
		{
			// Reports the row's current item; a Replace is reported as Modify of the new item.
			return Type == RowChangeType.Reset
				? SourceChangeEventArgs<T>.Reset
				: new SourceChangeEventArgs<T>(Row.Item, Type.ToSourceChangeType(), Ordinal);
		}

		public static RowChange<T> From(SourceChangeEventArgs<ViewRow<T>> eventArgs)
		{
			// Only a Remove keeps info, the removed row's item, so AlternativeItem works on it
			// later; other types get null.
			return new RowChange<T>(eventArgs.Item, eventArgs.ChangeType.ToRowChangeType(), eventArgs.Ordinal, eventArgs.ChangeType == SourceChangeType.Remove ? (object)eventArgs.Item.Item : null);
		}

		public static readonly RowChange<T> Reset = new RowChange<T>(null, RowChangeType.Reset);

		internal static RowChange<T> ModifyRow(ViewRow<T> row)
		{
			return ModifyRowAt(row, -1);
		}

		internal static RowChange<T> ModifyRowAt(ViewRow<T> row, int ordinal)
		{
			return new RowChange<T>(row, RowChangeType.Modify, ordinal, null);
		}

		public static RowChange<T> CreatePerformed(ViewRow<T> row, RowChangeType changeType, int ordinal)
		{
			// Captures the row's value at the time of this call as the info for a Replace.
			var additionalInfo = changeType == RowChangeType.Replace ? row.ValueInternal : null;
			return new RowChange<T>(row, changeType, ordinal, additionalInfo);
		}

		public override string ToString()
		{
			return "{Row=" + Row + ", Type=" + Type + ", Ordinal=" + Ordinal + "}";
		}

		internal void RaiseItemChanged(object sender, EventHandler<SourceChangeEventArgs<T>> handler)
		{
			if (handler == null)
				return;
			// A Replace becomes two calls in order at the same ordinal: a Remove of
			// AlternativeItem, then an Add of the current item.
			if (Type != RowChangeType.Replace)
			{
				handler(sender, ToItemEventArgs());
			}
			else
			{
				// treat like Remove/Add pair for OnChanged
				handler(sender, new SourceChangeEventArgs<T>(AlternativeItem, SourceChangeType.Remove, Ordinal));
				handler(sender, new SourceChangeEventArgs<T>(Row.Item, SourceChangeType.Add, Ordinal));
			}
		}

		internal void RaiseCollectionChanged(object sender, NotifyCollectionChangedEventHandler handler)
		{
			if (handler == null)
				return;

			NotifyCollectionChangedEventArgs args;

			// Read before the switch; the shared Reset instance has a null Row, so no value is
			// read there.
			var value = Row != null ? Row.ValueInternal : null;

			// Modify has no collection-changed counterpart, so it falls to the default case and no
			// event is raised.
			switch (Type)
			{
				case RowChangeType.Add:
				case RowChangeType.Remove:
					args = new NotifyCollectionChangedEventArgs(
						Type == RowChangeType.Add ? NotifyCollectionChangedAction.Add : NotifyCollectionChangedAction.Remove,
							value,
							Ordinal);
					break;
				case RowChangeType.Replace:
					// The new value comes first and the replaced item (AlternativeItem) second,
					// matching the Replace constructor's order.
					args = new NotifyCollectionChangedEventArgs(
						NotifyCollectionChangedAction.Replace, value, AlternativeItem, Ordinal);
					break;
				case RowChangeType.Reset:
					args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
					break;
				default:
					args = null;
					break;
			}

			if (args != null)
				handler(sender, args);
		}
	}
}
