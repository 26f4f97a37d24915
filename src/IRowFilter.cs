/// <summary>
/// Decides for each item, through Accepts, whether it passes.
/// </summary>
internal interface IRowFilter
{
	bool Accepts(object item);
}
