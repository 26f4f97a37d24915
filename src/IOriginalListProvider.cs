/// <summary>
/// Exposes an object through its OriginalList property.
/// </summary>
internal interface IOriginalListProvider
{
	object OriginalList { get; }
}
