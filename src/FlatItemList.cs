using System.Linq;

/// <summary>
/// Appends items, recursively flattening any FlatItemList argument into its elements.
/// </summary>
internal class FlatItemList : AppendOnlyList<object>
{
	public override void Append(object item)
	{
		var list = item as FlatItemList;
		if (list == null)
		{
			base.Append(item);
			return;
		}
		foreach (var element in list)
			Append(element);
	}
}
