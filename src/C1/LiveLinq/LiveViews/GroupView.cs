using System.ComponentModel;
using System.Linq;

namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// One group of a live GroupBy (or the inner rows matching one outer item of a GroupJoin): a
	/// view of the elements that share <see cref="Key"/>.
	/// </summary>
	/// <typeparam name="TKey">Type of the group key.</typeparam>
	/// <typeparam name="TElement">Type of the elements of the group.</typeparam>
	public class GroupView<TKey, TElement> : View<TElement>
	{
		static PropertyDescriptor keyPD, contentPD;

		internal GroupView(ViewImpl<TElement> impl)
			: base(impl)
		{
		}

		/// <summary>
		/// Gets the key shared by the elements of this group.
		/// </summary>
		public TKey Key
		{
			get { return ((IGrouping<TKey, ViewRow<TElement>>)RootOp).Key; }
		}

		/// <summary>
		/// The group implementation seen with the item type of its source.
		/// </summary>
		internal IGroupRowView<TSource, TKey, TElement> GetImpl<TSource>()
		{
			return (IGroupRowView<TSource, TKey, TElement>)RootOp;
		}

		/// <summary>
		/// Item property "Key" of a grouping view: the key of a group.
		/// </summary>
		internal static PropertyDescriptor KeyPD
		{
			get { return keyPD ?? (keyPD = TypeDescriptor.GetProperties(typeof(GroupView<TKey, TElement>))["Key"]); }
		}

		/// <summary>
		/// Item property "Content" of a grouping view: the group itself, the list of its elements.
		/// </summary>
		internal static PropertyDescriptor ContentPD
		{
			get { return contentPD ?? (contentPD = new SelfPropertyDescriptor(typeof(GroupView<TKey, TElement>), "Content")); }
		}
	}
}
