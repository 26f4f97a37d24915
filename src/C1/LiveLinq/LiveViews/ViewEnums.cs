namespace C1.LiveLinq.LiveViews
{
	/// <summary>How much of the source order a view keeps; a smaller value keeps less order.</summary>
	public enum ViewOrder
	{
		/// <summary>The order of the rows follows nothing.</summary>
		NotPreserved,
		/// <summary>Rows keep the source order among themselves, new rows may come at the end.</summary>
		PartiallyPreserved,
		/// <summary>Rows are in the order of the source.</summary>
		Preserved
	}

	/// <summary>How a view keeps its rows.</summary>
	public enum ViewType
	{
		/// <summary>Rows have positions.</summary>
		List,
		/// <summary>Rows are kept sorted by keys.</summary>
		Ordered,
		/// <summary>Rows have no positions.</summary>
		Set
	}

	/// <summary>Kind of a change of a view's rows.</summary>
	public enum RowChangeType
	{
		/// <summary>A row was added.</summary>
		Add,
		/// <summary>A row was removed.</summary>
		Remove,
		/// <summary>A property of a row's item changed.</summary>
		Modify,
		/// <summary>The item of a row was replaced by another item.</summary>
		Replace,
		/// <summary>All rows may have changed.</summary>
		Reset,
		/// <summary>The change is to be ignored.</summary>
		Skip
	}

	/// <summary>When a view applies the changes of its sources.</summary>
	public enum ViewMaintenanceMode
	{
		/// <summary>Immediately while the view has listeners, on demand otherwise.</summary>
		Default,
		/// <summary>Only on demand.</summary>
		Deferred,
		/// <summary>Always immediately.</summary>
		Immediate
	}

	/// <summary>Life state of a view row.</summary>
	public enum ViewRowState
	{
		/// <summary>The row belongs to its view.</summary>
		Attached,
		/// <summary>The row was added through AddNew and is not committed yet.</summary>
		New,
		/// <summary>The row left its view.</summary>
		Detached
	}

	/// <summary>One of three choices: none, the first or the second argument.</summary>
	internal enum OptionKind
	{
		First,
		Second,
		Third
	}

	/// <summary>Names the kind of index change that adds an index.</summary>
	internal static class IndexChangeType
	{
		internal const C1.LiveLinq.Indexing.ChoiceKind Added = C1.LiveLinq.Indexing.ChoiceKind.Primary;
	}

	/// <summary>Names the view type of ordering operators.</summary>
	internal static class ViewOperatorType
	{
		internal const ViewType Order = ViewType.Ordered;
	}
}
