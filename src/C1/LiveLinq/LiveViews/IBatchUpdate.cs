namespace C1.LiveLinq.LiveViews
{
	/// <summary>Groups several changes into one batch.</summary>
	internal interface IBatchUpdate
	{
		void BeginBatch();

		void EndBatch();
	}
}
