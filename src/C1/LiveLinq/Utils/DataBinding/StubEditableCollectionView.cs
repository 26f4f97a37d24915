using System;
using System.ComponentModel;

namespace C1.LiveLinq.Utils.DataBinding
{
	/// <summary>
	/// 实现 IEditableCollectionView 什么都不做的类。
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class StubEditableCollectionView : IEditableCollectionView
	{
		/// <summary>
		/// Not supported.
		/// </summary>
		public object AddNew()
		{
			// Callers must check CanAddNew, which is always false here.
			throw new NotSupportedException();
		}

		public bool CanAddNew
		{
			get { return false; }
		}

		public bool CanCancelEdit
		{
			get { return false; }
		}

		public bool CanRemove
		{
			get { return false; }
		}

		/// <summary>
		/// Not supported.
		/// </summary>
		public void CancelEdit()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Not supported.
		/// </summary>
		public void CancelNew()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Not supported.
		/// </summary>
		public void CommitEdit()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Not supported.
		/// </summary>
		public void CommitNew()
		{
			throw new NotSupportedException();
		}

		public object CurrentAddItem
		{
			get { return null; }
		}

		public object CurrentEditItem
		{
			get { return null; }
		}

		/// <summary>
		/// Not supported.
		/// </summary>
		public void EditItem(object item)
		{
			throw new NotSupportedException();
		}

		public bool IsAddingNew
		{
			get { return false; }
		}

		public bool IsEditingItem
		{
			get { return false; }
		}

		public NewItemPlaceholderPosition NewItemPlaceholderPosition
		{
			get
			{
				return NewItemPlaceholderPosition.None;
			}
			// Ignored so callers can set a placeholder position without an exception; the getter
			// always reports None.
			set
			{
			}
		}

		/// <summary>
		/// Not supported.
		/// </summary>
		public void Remove(object item)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Not supported.
		/// </summary>
		public void RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Shared by every proxy whose view is not editable; it holds no state, so one instance is
		/// enough.
		/// </summary>
		public static readonly StubEditableCollectionView Instance = new StubEditableCollectionView();


	}
}
