namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Result selector of a binary view (join, cross product): builds a result from a pair of
	/// items and routes inserts and deletes of result rows back to the arguments.
	/// </summary>
	internal interface IBinaryRowProjection<TFirst, TSecond, TResult>
	{
		bool CanInsert { get; }
		bool CanDelete { get; }
		TResult Invoke22(TFirst first, TSecond second);
		bool TryInsert(ViewRow<TResult> row, int index, bool commit);
		bool TryDelete(ViewRow<TResult> row, int index, bool commit);
	}
}
