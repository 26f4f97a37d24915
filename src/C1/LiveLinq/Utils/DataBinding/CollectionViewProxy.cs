using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using C1.LiveLinq.Collections;
using C1.LiveLinq.Metadata;

namespace C1.LiveLinq.Utils.DataBinding
{
	/// <summary>
	/// 包装一个 ICollectionView，并通过 IEditableCollectionView、IList、IBindingListView 和 ITypedList 公开其功能。
	/// </summary>
	/// <remarks>
	/// 大部分成员直接委托给被包装的视图；IBindingListView 的功能由内部的绑定列表提供。
	/// </remarks>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class CollectionViewProxy : CollectionView, IEditableCollectionView, IList, IBindingListView, ITypedList, IItemProperties, ICancelAddNew
	{
		/// <summary>
		/// Wrapped view; every ICollectionView member below delegates to it, so currency, sorting
		/// and grouping state live there, not in the base CollectionView.
		/// </summary>
		private ICollectionView innerView;
		/// <summary>
		/// Either the wrapped view itself when it is an IList, or a CollectionViewList adapter over
		/// it; Count, IndexOf and the indexer read from this, not from the base class.
		/// </summary>
		private IList innerList;
		/// <summary>
		/// True only while a CollectionChanged from the wrapped view is being re-raised; AddNew,
		/// CanAddNew and AllowNew use it to refuse adding from inside a handler.
		/// </summary>
		private bool isCollectionChangedRaising;
		/// <summary>
		/// Never null: falls back to a stub whose Can* members return false and whose operations
		/// throw NotSupportedException.
		/// </summary>
		private IEditableCollectionView innerEditableView;

		/// <summary>
		/// 使用指定的 base CollectionView 初始化新的 CollectionViewProxy。
		/// </summary>
		/// <param name="base">要包装的视图。</param>
		public CollectionViewProxy(ICollectionView @base)
			: base(new LiveLinq.Collections.ListAdapter<object>(@base as IList ?? new CollectionViewList(@base)))
		{
			innerView = @base;
			// Re-raise the wrapped view's events as this proxy's own so bound controls only need
			// to listen to the proxy.
			innerView.CollectionChanged += (s, e) =>
			{
				// The flag must be reset in finally; if a handler throws and the flag stays set,
				// AddNew would return null and CanAddNew would report false from then on.
				try
				{
					isCollectionChangedRaising = true;
					OnCollectionChanged(e);
				}
				finally
				{
					isCollectionChangedRaising = false;
				}
			};
			innerView.CurrentChanging += (s, e) =>
			{
				OnCurrentChanging(e);
			};
			innerView.CurrentChanged += (s, e) =>
			{
				OnCurrentChanged();
			};
			// Property changes are forwarded only when the wrapped view raises them; otherwise
			// property bindings on the proxy get no change notification.
			if (@base is INotifyPropertyChanged baseNotifyPropertyChanged)
				baseNotifyPropertyChanged.PropertyChanged += (s, e) =>
				{
					OnPropertyChanged(e);
				};
			innerEditableView = innerView as IEditableCollectionView ?? StubEditableCollectionView.Instance;
			// A second adapter instance separate from the one given to the base constructor; both
			// wrap the same view.
			innerList = @base as IList ?? new CollectionViewList(@base);
		}

		/// <summary>
		/// 根据指定的偏移位置获取相应的项。
		/// </summary>
		/// <param name="index">View 中项的索引。</param>
		/// <returns>返回指定位置处的项。</returns>
		public override object GetItemAt(int index)
		{
			// Turns an IndexOutOfRangeException from the inner list into an
			// ArgumentOutOfRangeException, so out-of-range indexes from either kind of list raise
			// the same exception type.
			try
			{
				return innerList[index];
			}
			catch (IndexOutOfRangeException ex)
			{
				throw new ArgumentOutOfRangeException(ex.Message, ex);
			}
		}

		/// <summary>
		/// 从传入的项是否在 View 中返回 true。
		/// </summary>
		/// <param name="item">要测试的项的对象。</param>
		/// <returns>如果 item 与筛选器匹配并将包含在视图中，则为 true；否则为 false。</returns>
		public override bool PassesFilter(object item)
		{
			// With no filter on the wrapped view every item passes, null included.
			return innerView.Filter == null || innerView.Filter(item);
		}

		/// <summary>
		/// 提供用于一次访问 View 中的项的枚举器。
		/// </summary>
		/// <returns>返回用于枚举组中的项的枚举器。该枚举器按排序顺序（如果已应用排序）枚举项。</returns>
		protected override IEnumerator GetEnumerator()
		{
			return innerView.GetEnumerator();
		}

		/// <summary>
		/// 确定指定的项是否属于此视图。
		/// </summary>
		public override bool Contains(object item)
		{
			return innerView.Contains(item);
		}

		/// <summary>
		/// 加载或重新加载数据源中的所有项，并且排序、筛选和分组现在引用到源的任何更改的数据。
		/// </summary>
		public override void Refresh()
		{
			innerView.Refresh();
		}

		/// <summary>
		/// 进入延迟周期，在此期间对视图的更改不会立即引起刷新。
		/// </summary>
		/// <returns>用于封装重新启用排序、筛选和分组过程的递归管理计数器的对象。</returns>
		public override System.IDisposable DeferRefresh()
		{
			// The wrapped view's defer token is returned unchanged, so disposing it ends the
			// deferral on the wrapped view and the refresh happens there.
			var disposable = innerView.DeferRefresh();

			return disposable;
		}

		/// <summary>
		/// 移动到视图中的第一个项。
		/// </summary>
		/// <returns>如果 <see cref="CurrentItem"/> 是 View 中的第一项，则为 true；否则为 false。如果 View 为空，则为 false。</returns>
		public override bool MoveCurrentToFirst()
		{
			return innerView.MoveCurrentToFirst();
		}

		/// <summary>
		/// 移动到视图中的最后一项。
		/// </summary>
		/// <returns>如果 <see cref="CurrentItem"/> 是 View 中的最后一项，则为 true；否则为 false。如果 View 为空，则为 false。</returns>
		public override bool MoveCurrentToLast()
		{
			return innerView.MoveCurrentToLast();
		}

		/// <summary>
		/// 移动到视图中的下一项。
		/// </summary>
		/// <returns>如果 <see cref="CurrentItem"/> 是 View 中的项，则为 true；否则为 false。</returns>
		public override bool MoveCurrentToNext()
		{
			return innerView.MoveCurrentToNext();
		}

		/// <summary>
		/// 移动到视图中的上一项。
		/// </summary>
		/// <returns>如果 <see cref="CurrentItem"/> 是 View 中的项，则为 true；否则为 false。</returns>
		public override bool MoveCurrentToPrevious()
		{
			return innerView.MoveCurrentToPrevious();
		}

		/// <summary>
		/// 移动 View 中的指定项。
		/// </summary>
		/// <param name="item">要设为 <see cref="CurrentItem"/> 的项。</param>
		/// <returns>如果当前项为 item，则为 true；否则为 false。</returns>
		public override bool MoveCurrentTo(object item)
		{
			return innerView.MoveCurrentTo(item);
		}

		/// <summary>
		/// 移动到 View 的指定位置的项。
		/// </summary>
		/// <param name="position">要设为当前项的 View 中项的从零开始的偏移值。</param>
		/// <returns>当 <see cref="CurrentItem"/> 位于索引指定的位置中时为 true；否则为 false。如果 position 超出视图的范围，则为 false。</returns>
		public override bool MoveCurrentToPosition(int position)
		{
			return innerView.MoveCurrentToPosition(position);
		}

		public override System.Globalization.CultureInfo Culture { get => innerView.Culture; set => innerView.Culture = value; }

		/// <summary>
		/// 获取生成此视图的基础源集合。
		/// </summary>
		public override System.Collections.IEnumerable SourceCollection
		{
			get { return innerView.SourceCollection; }
		}

		/// <summary>
		/// 筛选 View 中的项。
		/// </summary>
		public override System.Predicate<object> Filter
		{
			get { return innerView.Filter; }
			set { innerView.Filter = value; }
		}

		/// <summary>
		/// 获取一个值，该值指示当前视图是否支持筛选。
		/// </summary>
		public override bool CanFilter
		{
			get { return innerView.CanFilter; }
		}

		/// <summary>
		/// 对组或列表进行排序的一个或多个指令，表示组内或列表内与排序相关的集合。
		/// </summary>
		public override System.ComponentModel.SortDescriptionCollection SortDescriptions
		{
			get { return innerView.SortDescriptions; }
		}

		/// <summary>
		/// 获取一个值，该值指示当前视图是否支持排序。
		/// </summary>
		public override bool CanSort
		{
			get { return innerView.CanSort; }
		}

		/// <summary>
		/// 获取一个值，该值指示当前视图是否支持分组。
		/// </summary>
		public override bool CanGroup
		{
			get { return innerView.CanGroup; }
		}

		/// <summary>
		/// 一个集合，这些集合应用于生成已分组视图。
		/// </summary>
		public override System.Collections.ObjectModel.ObservableCollection<System.ComponentModel.GroupDescription> GroupDescriptions
		{
			get { return innerView.GroupDescriptions; }
		}

		/// <summary>
		/// 用于构造集合组层次结构的顶级组集合。
		/// </summary>
		public override System.Collections.ObjectModel.ReadOnlyObservableCollection<object> Groups
		{
			get { return innerView.Groups; }
		}

		/// <summary>
		/// 如果没有项用于 View 中则为 true；否则为 false。
		/// </summary>
		public override bool IsEmpty
		{
			get { return innerView.IsEmpty; }
		}

		/// <summary>
		/// 获取指向 View 中当前项的指针。
		/// </summary>
		public override object CurrentItem
		{
			get { return innerView.CurrentItem; }
		}

		/// <summary>
		/// 获取 View 的 <see cref="CurrentItem"/> 的排序位置。
		/// </summary>
		public override int CurrentPosition
		{
			get { return innerView.CurrentPosition; }
		}

		/// <summary>
		/// 检索指示 <see cref="CurrentItem"/> 是否位于视图中最后一个项末尾的值。
		/// </summary>
		public override bool IsCurrentAfterLast
		{
			get { return innerView.IsCurrentAfterLast; }
		}

		/// <summary>
		/// 检索指示 <see cref="CurrentItem"/> 是否位于视图中第一个项前的值。
		/// </summary>
		public override bool IsCurrentBeforeFirst
		{
			get { return innerView.IsCurrentBeforeFirst; }
		}

		/// <summary>
		/// 添加新的项。
		/// </summary>
		/// <returns>已添加的项；在引发集合更改通知期间为 null。</returns>
		public object AddNew()
		{
			// Adding from inside a re-raised collection-change notification would start a new add
			// while the wrapped view is still raising; returning null signals that nothing was
			// added.
			if (isCollectionChangedRaising)
				return null;

			return innerEditableView.AddNew();
		}

		/// <summary>
		/// 提交挂起的添加操作。
		/// </summary>
		public void CommitNew()
		{
			innerEditableView.CommitNew();
		}

		/// <summary>
		/// 取消挂起的添加操作。
		/// </summary>
		public void CancelNew()
		{
			innerEditableView.CancelNew();
		}

		/// <summary>
		/// 从集合删除项。
		/// </summary>
		/// <param name="index">要删除的项的位置。</param>
		void IEditableCollectionView.RemoveAt(int index)
		{
			innerEditableView.RemoveAt(index);
		}

		/// <summary>
		/// 从集合删除项。
		/// </summary>
		/// <param name="item">要删除的项。</param>
		void IEditableCollectionView.Remove(object item)
		{
			innerEditableView.Remove(item);
		}

		/// <summary>
		/// 准备要编辑的项。
		/// </summary>
		/// <param name="item">要编辑的项，可以为 null。</param>
		public void EditItem(object item)
		{
			innerEditableView.EditItem(item);
		}

		/// <summary>
		/// 保存对正在编辑的项所做的所有挂起的更改。
		/// </summary>
		public void CommitEdit()
		{
			innerEditableView.CommitEdit();
		}

		/// <summary>
		/// 取消对正在编辑的项所做的所有挂起的更改。
		/// </summary>
		public void CancelEdit()
		{
			innerEditableView.CancelEdit();
		}

		/// <summary>
		/// 获取或设置该值，此值指示视图中是否包含占位符项，如果包含，则包含位置。
		/// </summary>
		public System.ComponentModel.NewItemPlaceholderPosition NewItemPlaceholderPosition
		{
			get { return innerEditableView.NewItemPlaceholderPosition; }
			set { innerEditableView.NewItemPlaceholderPosition = value; }
		}

		/// <summary>
		/// 确定视图中的项是否可以通过调用 IEditableCollectionView.AddNew 来添加。
		/// </summary>
		public bool CanAddNew
		{
			get
			{
				// Kept consistent with AddNew, which refuses during the same window.
				if (isCollectionChangedRaising)
					return false;

				return innerEditableView.CanAddNew;
			}
		}

		/// <summary>
		/// 获取某个值，该值指示视图中的项当前是否正被添加到集合中。
		/// </summary>
		public bool IsAddingNew
		{
			get { return innerEditableView.IsAddingNew; }
		}

		/// <summary>
		/// 获取要添加的项（如果有）。
		/// </summary>
		public object CurrentAddItem
		{
			get { return innerEditableView.CurrentAddItem; }
		}

		/// <summary>
		/// 确定是否可以从集合中移除项。
		/// </summary>
		public bool CanRemove
		{
			get { return innerEditableView.CanRemove; }
		}

		/// <summary>
		/// 确定是否可以通过调用 <see cref="CancelEdit"/> 取消对当前项所做的更改。
		/// </summary>
		public bool CanCancelEdit
		{
			get { return innerEditableView.CanCancelEdit; }
		}

		/// <summary>
		/// 获取某个值，该值指示当前项当前是否处于编辑状态。
		/// </summary>
		public bool IsEditingItem
		{
			get { return innerEditableView.IsEditingItem; }
		}

		/// <summary>
		/// 获取正在编辑的项（如果有）。
		/// </summary>
		public object CurrentEditItem
		{
			get { return innerEditableView.CurrentEditItem; }
		}

		/// <summary>
		/// 获取描述项属性的 PropertyDescriptorCollection。
		/// </summary>
		/// <param name="listAccessors">用于查找可绑定属性的访问器。</param>
		/// <returns>项的属性；如果被包装的视图未实现 ITypedList，则为空集合。</returns>
		public System.ComponentModel.PropertyDescriptorCollection GetItemProperties(System.ComponentModel.PropertyDescriptor[] listAccessors)
		{
			// Exposed properties are filtered through GetExposedProperties; when the view is not
			// an ITypedList no columns are reported at all.
			var innerTypedList = innerView as System.ComponentModel.ITypedList;
			if (innerTypedList != null)
				return innerTypedList.GetItemProperties(listAccessors).GetExposedProperties();
			return System.ComponentModel.PropertyDescriptorCollection.Empty;
		}

		/// <summary>
		/// 返回请求列表的名称。
		/// </summary>
		/// <param name="listAccessors">用于查找列表名称的访问器。</param>
		/// <returns>列表的名称；如果被包装的视图未实现 ITypedList，则为空字符串。</returns>
		public string GetListName(System.ComponentModel.PropertyDescriptor[] listAccessors)
		{
			var innerTypedList = innerView as System.ComponentModel.ITypedList;
			if (innerTypedList != null)
				return innerTypedList.GetListName(listAccessors);
			return string.Empty;
		}

		/// <summary>
		/// 获取此 View 中的项所拥有的属性的相关信息。
		/// </summary>
		public System.Collections.ObjectModel.ReadOnlyCollection<System.ComponentModel.ItemPropertyInfo> ItemProperties
		{
			get
			{
				var cvItemProperties = innerView as System.ComponentModel.IItemProperties;
				// Without IItemProperties on the view, the list is built from
				// GetItemProperties(null), so a view that is neither interface yields an empty
				// collection.
				if (cvItemProperties == null)
					return BindingHelper.ToItemPropertyInfos(GetItemProperties(null));
				return cvItemProperties.ItemProperties.GetExposedProperties();
			}
		}

		/// <summary>
		/// 获取在对象中的项个数。
		/// </summary>
		public override int Count
		{
			get { return innerList.Count; }
		}

		/// <summary>
		/// 获取指定项的索引。
		/// </summary>
		public override int IndexOf(object value)
		{
			return innerList.IndexOf(value);
		}

		/// <summary>
		/// 将此对象的所有项复制到兼容的一维 System.Array 中。
		/// </summary>
		/// <param name="array">System.Array，它是从此对象复制的项的目标。System.Array 必须具有从零开始的索引。</param>
		/// <param name="index">array 中开始新建项目的从零开始的索引。</param>
		public void CopyTo(System.Array array, int index)
		{
			innerList.CopyTo(array, index);
		}

		/// <summary>
		/// 获取同步对对象的访问的对象。
		/// </summary>
		public object SyncRoot
		{
			get { return innerList.SyncRoot; }
		}

		/// <summary>
		/// 获取对对象的访问是否同步（线程安全）。
		/// </summary>
		public bool IsSynchronized
		{
			get { return innerList.IsSynchronized; }
		}

		/// <summary>
		/// 将指定项添加到对象的项中。
		/// </summary>
		/// <param name="value">要添加到 System.Collections.IList 的对象。</param>
		/// <returns>新项插入到的位置。</returns>
		public int Add(object value)
		{
			return innerList.Add(value);
		}

		/// <summary>
		/// 移除对象中的所有项。
		/// </summary>
		public void Clear()
		{
			innerList.Clear();
		}

		/// <summary>
		/// 添加指定项到对象的项的指定的索引处。
		/// </summary>
		/// <param name="index">插入项的位置。</param>
		/// <param name="value">要插入的项。</param>
		public void Insert(int index, object value)
		{
			innerList.Insert(index, value);
		}

		/// <summary>
		/// 将指定的对象从对象的项中移除。
		/// </summary>
		/// <param name="value">要移除的项。</param>
		public void Remove(object value)
		{
			innerList.Remove(value);
		}

		/// <summary>
		/// 移除对象的位于指定索引处的项。
		/// </summary>
		/// <param name="index">要移除的项的索引。</param>
		public void RemoveAt(int index)
		{
			innerList.RemoveAt(index);
		}

		/// <summary>
		/// 获取或设置指定索引处的项。
		/// </summary>
		/// <param name="index">项的索引。</param>
		public object this[int index]
		{
			get
			{
				return innerList[index];
			}
			set
			{
				innerList[index] = value;
			}
		}

		/// <summary>
		/// 获取对象是否为只读。
		/// </summary>
		public bool IsReadOnly
		{
			get { return innerList.IsReadOnly; }
		}

		/// <summary>
		/// 获取对象是否具有固定大小。
		/// </summary>
		public bool IsFixedSize
		{
			get { return innerList.IsFixedSize; }
		}

		/// <summary>
		/// Created lazily on first use of an IBindingListView member; it wraps this proxy, so its
		/// sort and filter act through the proxy rather than around it.
		/// </summary>
		private CollectionViewBindingList innerViewList;

		private CollectionViewBindingList GetInnerViewList()
		{
			if (innerViewList == null)
				innerViewList = new CollectionViewBindingList(this, null, this);
			return innerViewList;
		}

		/// <summary>
		/// 获取一个值，该值指示 View 是否支持基于 <see cref="System.ComponentModel.PropertyDescriptor"/> 的搜索。
		/// </summary>
		public bool SupportsSearching { get { return GetInnerViewList().SupportsSearching; } }

		/// <summary>
		/// 将属性添加到索引属性以进行搜索的列表。
		/// </summary>
		/// <param name="property">要添加的属性。</param>
		public void AddIndex(System.ComponentModel.PropertyDescriptor property)
		{
			GetInnerViewList().AddIndex(property);
		}

		/// <summary>
		/// 从用于搜索的索引的列表中移除属性。
		/// </summary>
		/// <param name="property">要移除的属性。</param>
		public void RemoveIndex(System.ComponentModel.PropertyDescriptor property)
		{
			GetInnerViewList().RemoveIndex(property);
		}

		/// <summary>
		/// 使用传入的各参数来获取属性的索引。
		/// </summary>
		/// <param name="property">要通过其搜索的属性。</param>
		/// <param name="key">要搜索的值。</param>
		/// <returns>如果找到，则返回 key 的第一个列的索引；否则为 -1。</returns>
		public int Find(System.ComponentModel.PropertyDescriptor property, object key)
		{
			return GetInnerViewList().Find(property, key);
		}

		/// <summary>
		/// 获取一个值，它指示视图中的项是否可以通过 <see cref="System.ComponentModel.IBindingList.AddNew"/> 或 <see cref="System.ComponentModel.IEditableCollectionView.AddNew"/> 进行添加。
		/// </summary>
		/// <remarks>
		/// 在引发集合更改通知期间，<see cref="System.ComponentModel.IBindingList.AllowNew"/> 为 false。
		/// </remarks>
		public bool AllowNew
		{
			get
			{
				// Same guard as CanAddNew, so Windows Forms and WPF callers see the same answer
				// during a notification.
				if (isCollectionChangedRaising)
					return false;

				return GetInnerViewList().AllowNew;
			}
		}

		/// <summary>
		/// 将新项添加到此视图的项列表中并返回对该项的引用。
		/// </summary>
		/// <returns>添加到列表中的项。</returns>
		object System.ComponentModel.IBindingList.AddNew()
		{
			// Unlike IEditableCollectionView.AddNew, this path has no isCollectionChangedRaising
			// guard; callers are expected to check AllowNew first.
			return GetInnerViewList().AddNew();
		}

		/// <summary>
		/// 结束 AddingNew 事务。
		/// </summary>
		/// <param name="index">新项的索引。</param>
		public void EndNew(int index)
		{
			GetInnerViewList().EndNew(index);
		}

		/// <summary>
		/// 取消 AddingNew 事务。
		/// </summary>
		/// <param name="index">新项的索引。</param>
		public void CancelNew(int index)
		{
			GetInnerViewList().CancelNew(index);
		}

		/// <summary>
		/// 获取一个值，它指示 View 中的项是否可以被编辑。
		/// </summary>
		public bool AllowEdit { get { return GetInnerViewList().AllowEdit; } }

		/// <summary>
		/// 获取一个值，它指示视图中的项是否可以被移除。
		/// </summary>
		public bool AllowRemove { get { return GetInnerViewList().AllowRemove; } }

		/// <summary>
		/// 获取一个值，该值指示 View 是否支持排序。
		/// </summary>
		public bool SupportsSorting { get { return GetInnerViewList().SupportsSorting; } }

		/// <summary>
		/// 获取一个值，该值指示 View 是否支持按多个属性排序。
		/// </summary>
		public bool SupportsAdvancedSorting { get { return GetInnerViewList().SupportsAdvancedSorting; } }

		/// <summary>
		/// 指定支持此视图的排序的属性和排序方向。
		/// </summary>
		/// <param name="property">排序所依据的属性。</param>
		/// <param name="direction">排序方向。</param>
		public void ApplySort(System.ComponentModel.PropertyDescriptor property, System.ComponentModel.ListSortDirection direction) { GetInnerViewList().ApplySort(property, direction); }

		/// <summary>
		/// 将视图排序为一个或多个 System.ComponentModel.SortDescription 指定的集合。
		/// </summary>
		/// <param name="sorts">排序说明的集合。</param>
		public void ApplySort(System.ComponentModel.ListSortDescriptionCollection sorts)
		{
			GetInnerViewList().ApplySort(sorts);
		}

		/// <summary>
		/// 获取一个值，该值指示视图是否已排序。
		/// </summary>
		public bool IsSorted { get { return GetInnerViewList().IsSorted; } }

		/// <summary>
		/// 移除视图的排序顺序。
		/// </summary>
		public void RemoveSort()
		{
			GetInnerViewList().RemoveSort();
		}

		/// <summary>
		/// 获取排序顺序的方向。
		/// </summary>
		public System.ComponentModel.ListSortDirection SortDirection { get { return GetInnerViewList().SortDirection; } }

		/// <summary>
		/// 获取排序属性。
		/// </summary>
		public System.ComponentModel.PropertyDescriptor SortProperty { get { return GetInnerViewList().SortProperty; } }

		/// <summary>
		/// 根据视图中项的属性来获取排序说明的集合。
		/// </summary>
		System.ComponentModel.ListSortDescriptionCollection System.ComponentModel.IBindingListView.SortDescriptions { get { return GetInnerViewList().SortDescriptions; } }

		/// <summary>
		/// 获取一个值，该值指示 View 是否支持筛选。
		/// </summary>
		public bool SupportsFiltering { get { return GetInnerViewList().SupportsFiltering; } }

		/// <summary>
		/// 移除视图的所有筛选。
		/// </summary>
		public void RemoveFilter()
		{
			GetInnerViewList().RemoveFilter();
		}

		/// <summary>
		/// 获取或设置视图的筛选说明。
		/// </summary>
		string System.ComponentModel.IBindingListView.Filter
		{
			get
			{
				return GetInnerViewList().Filter;
			}
			set
			{
				GetInnerViewList().Filter = value;
			}
		}

		/// <summary>
		/// 获取一个值，该值指示 View 是否支持通知。
		/// </summary>
		public bool SupportsChangeNotification { get { return GetInnerViewList().SupportsChangeNotification; } }

		/// <summary>
		/// 当视图的项列表更改或某项更改时发生。
		/// </summary>
		public event System.ComponentModel.ListChangedEventHandler ListChanged
		{
			// The event is stored on the binding list, so subscribing creates it; handlers attach
			// there, not on the proxy.
			add
			{
				GetInnerViewList().ListChanged += value;
			}
			remove
			{
				GetInnerViewList().ListChanged -= value;
			}
		}
	}
}
