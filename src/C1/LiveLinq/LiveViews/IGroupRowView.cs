namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// One group of a grouping view as the grouping sees it: the rows of the source that fall in
	/// the group, and the group's own view of elements.
	/// </summary>
	internal interface IGroupRowView<TSource, TKey, TItem>
	{
		TKey Key { get; }
		GroupView<TKey, TItem> Wrapper { get; }
		ViewRow<GroupView<TKey, TItem>> GroupRow { get; set; }
		/// <summary>Set once the group has left its grouping.</summary>
		bool IsDirty { get; set; }
		int Count { get; }
		bool EnsureInitialized(bool forEnumeration);
		System.Collections.Generic.IEnumerable<ViewRow> AsRowSequence();
		ViewRow<TSource> FindRow(ViewRow<TItem> row);
		bool ContainsRow(ViewRow<TSource> row);
		/// <summary>Adds the source row to the group.</summary>
		void ApplyAdd(ViewRow<TSource> row, bool raiseEvents);
		/// <summary>Takes the source row out of the group; false when it is not there.</summary>
		bool ApplyRemove(ViewRow<TSource> row, TSource newItem);
		void ApplyModify(ViewRow<TSource> row, bool silent, TSource originalItem);
		void Reset();
		void Refresh();
	}
}
