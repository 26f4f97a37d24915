/// <summary>
/// Records an earlier row edit: Modify when isModify is set, otherwise Replace, with its payload.
/// </summary>
internal class RowModification
{
	internal readonly bool isModify;
	internal readonly object payload;

	public bool IsReplace { get { return !this.isModify; } }

	public RowModification(bool isModify, object payload)
	{
		this.isModify = isModify;
		this.payload = payload;
	}
}
