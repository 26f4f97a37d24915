namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// A binary projection seen with its two arguments in the other order, so that the code for
	/// the first side of a binary view also serves the second side.
	/// </summary>
	internal sealed class SwappedBinaryView<TFirst, TSecond, TResult> : IBinaryRowProjection<TFirst, TSecond, TResult>
	{
		readonly IBinaryRowProjection<TSecond, TFirst, TResult> inner;

		internal SwappedBinaryView(IBinaryRowProjection<TSecond, TFirst, TResult> inner)
		{
			this.inner = inner;
		}

		public bool CanInsert
		{
			get { return inner.CanInsert; }
		}

		public bool CanDelete
		{
			get { return inner.CanDelete; }
		}

		public TResult Invoke22(TFirst first, TSecond second)
		{
			return inner.Invoke22(second, first);
		}

		public bool TryInsert(ViewRow<TResult> row, int index, bool commit)
		{
			return inner.TryInsert(row, index, commit);
		}

		public bool TryDelete(ViewRow<TResult> row, int index, bool commit)
		{
			return inner.TryDelete(row, index, commit);
		}
	}
}
