namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// How a row was held when it changed: a pinned row keeps its membership (its group, its place)
	/// until it is released.
	/// </summary>
	public sealed class RowPinningState
	{
		/// <summary>The state of a row that is not pinned.</summary>
		public static readonly RowPinningState Default = new RowPinningState(false);

		internal RowPinningState(bool keepMembership)
		{
			KeepMembership = keepMembership;
		}

		/// <summary>True when the row stays where it is although its item changed.</summary>
		public bool KeepMembership { get; internal set; }

		/// <summary>A copy of the state as it is now.</summary>
		public RowPinningState Clone()
		{
			return new RowPinningState(KeepMembership);
		}
	}
}
