/// <summary>
/// Reports through IsCompleted whether the implementer has finished.
/// </summary>
internal interface ICompletable
{
	bool IsCompleted { get; }
}
