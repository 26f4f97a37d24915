namespace C1.LiveLinq.LiveViews.Transformation
{
	/// <summary>
	/// A source property path of one transformation parameter, with the updater property created for it.
	/// </summary>
	internal class JoinPathEntry
	{
		public readonly PropertyPath Path;
		public readonly int ordinal;
		public readonly UpdaterProperty property;
		public bool isMarked;

		public JoinPathEntry(PropertyPath path, int ordinal)
		{
			this.Path = path;
			this.ordinal = ordinal;
			this.property = new UpdaterProperty(path);
		}
	}
}
