/// <summary>
/// Exposes a Validate call that takes no arguments and returns nothing.
/// </summary>
internal interface IValidatable
{
	void Validate();
}
