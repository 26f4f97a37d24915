/*
 * Gives binding code a source collection that also answers ITypedList queries by forwarding them
 * to a fixed typedList. Each read of SourceCollection calls the selector. If the wrapper from the
 * previous read wraps that same instance, it is reused. Otherwise a new one is built and held in
 * decoratedCollection: a ListSource when the source is an IList, an EnumerableSource otherwise.
 */
using System;
using System.Collections;

namespace C1.LiveLinq.Utils.DataBinding
{
	/// <summary>
	/// 用 ITypedList 提供的项属性信息修饰源集合。
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class SourceCollectionDecorator
	{
		/// <summary>
		/// Invoked on every SourceCollection read, so the wrapped source can change between reads.
		/// </summary>
		private Func<IEnumerable> sourceCollectionSelector;
		private System.ComponentModel.ITypedList typedList;
		/// <summary>
		/// Wrapper from the last read; null until the first read.
		/// </summary>
		private IEnumerable decoratedCollection;

		/// <summary>
		/// 使用 IEnumerable 和 ITypedList 的选择器初始化类的新实例。
		/// </summary>
		/// <param name="sourceCollectionSelector">返回当前源集合的委托。</param>
		/// <param name="typedList">提供项属性信息的对象。</param>
		public SourceCollectionDecorator(Func<IEnumerable> sourceCollectionSelector, System.ComponentModel.ITypedList typedList)
		{
			this.sourceCollectionSelector = sourceCollectionSelector;
			this.typedList = typedList;
		}

		/// <summary>
		/// Enumerates the wrapped sequence and forwards list name and item property requests to
		/// typedList; OriginalList lets the getter compare it with the selector's next result.
		/// </summary>
		internal class EnumerableSource : IEnumerable, System.ComponentModel.ITypedList, IOriginalListProvider
		{
			private IEnumerable enumerable;
			private System.ComponentModel.ITypedList typedList;

			public object OriginalList => enumerable;

			public EnumerableSource(IEnumerable enumerable, System.ComponentModel.ITypedList typedList)
			{
				this.enumerable = enumerable;
				this.typedList = typedList;
			}

			public IEnumerator GetEnumerator()
			{
				return enumerable.GetEnumerator();
			}

			public string GetListName(System.ComponentModel.PropertyDescriptor[] listAccessors)
			{
				return typedList.GetListName(listAccessors);
			}

			public System.ComponentModel.PropertyDescriptorCollection GetItemProperties(System.ComponentModel.PropertyDescriptor[] listAccessors)
			{
				return typedList.GetItemProperties(listAccessors);
			}
		}

		/// <summary>
		/// Keeps IList access so index-based consumers still work; like EnumerableSource it
		/// implements IOriginalListProvider.
		/// </summary>
		private class ListSource : LiveLinq.Collections.ListAdapter<object>, System.ComponentModel.ITypedList, IOriginalListProvider
		{
			private System.ComponentModel.ITypedList typedList;
			private IList originalList;

			public object OriginalList => originalList;
			
			public ListSource(IList list, System.ComponentModel.ITypedList typedList)
				: base(list)
			{
				this.typedList = typedList;
				// Stored as passed so OriginalList yields the exact instance the getter compares
				// against.
				this.originalList = list;
			}

			public System.ComponentModel.PropertyDescriptorCollection GetItemProperties(System.ComponentModel.PropertyDescriptor[] listAccessors)
			{
				return typedList.GetItemProperties(listAccessors);
			}

			public string GetListName(System.ComponentModel.PropertyDescriptor[] listAccessors)
			{
				return typedList.GetListName(listAccessors);
			}
		}

		/// <summary>
		/// 生成此视图的基础源集合。
		/// </summary>
		public IEnumerable SourceCollection
		{
			get
			{
				var newSource = sourceCollectionSelector();
				// Both wrappers expose OriginalList, so a cached wrapper is reused while the
				// selector returns the same instance.
				var source = decoratedCollection as IOriginalListProvider;
				// The comparison is by reference, so a new instance holding the same items still
				// gets a new wrapper.
				if (source == null || source.OriginalList != newSource)
				{
					decoratedCollection = null;
				}
				if (decoratedCollection == null)
				{
					// For example, a List<object> result becomes a ListSource that keeps index
					// access, while a LINQ query result that is not an IList becomes an
					// EnumerableSource.
					if (newSource is IList)
						decoratedCollection = new ListSource((newSource as IList), typedList);
					else
						decoratedCollection = new EnumerableSource(newSource, typedList);
				}

				return decoratedCollection;
			}
		}
	}
}
