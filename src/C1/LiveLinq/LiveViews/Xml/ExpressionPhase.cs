namespace C1.LiveLinq.LiveViews.Xml
{
	/// <summary>
	/// Kind of a change in an XML tree: Phase1 a node added, Phase2 a node renamed, Phase3 a value
	/// changed, Phase4 a node removed, Phase5 a full refresh.
	/// </summary>
	internal enum ExpressionPhase
	{
		Phase1,
		Phase2,
		Phase3,
		Phase4,
		Phase5
	}
}
