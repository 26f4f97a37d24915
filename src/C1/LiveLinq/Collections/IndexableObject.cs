using System.ComponentModel;

namespace C1.LiveLinq.Collections
{
	/// <summary>
	/// Base class for items whose position can be tracked by an <see cref="IndexedCollection{T}"/>.
	/// </summary>
	public class IndexableObject : INotifyPropertyChanged
	{
		/// <summary>
		/// Stamped from the owning collection's nextOrdinal on every insert or replace. It is a
		/// sequence number, not the item's list position.
		/// </summary>
		internal int ordinal;
		/// <summary>
		/// Set while the item sits in an IndexedCollection. Inserting or setting it into one throws
		/// while this is true.
		/// </summary>
		internal bool isAttached;

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public virtual event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises the <see cref="PropertyChanged"/> event.
		/// </summary>
		/// <param name="propertyName">
		/// The name of the property that has changed.
		/// </param>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			var handler = this.PropertyChanged;

			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		internal void RaisePropertyChanged(string propertyName)
		{
			this.OnPropertyChanged(propertyName);
		}
	}
}
