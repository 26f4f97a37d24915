/// <summary>
/// Produces an object through a parameterless Create call.
/// </summary>
internal interface IObjectFactory
{
	object Create();
}
