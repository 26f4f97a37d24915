namespace C1.LiveLinq.LiveViews.Transformation
{
	/// <summary>
	/// Receives the source properties that the properties of a dependent view are written through.
	/// </summary>
	internal interface IUpdaterPropertyInitializer
	{
		void Init(UpdaterProperty[] properties);
	}
}
