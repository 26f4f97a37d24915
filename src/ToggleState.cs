/// <summary>
/// A two-state switch, with Disabled as zero and Enabled as one.
/// </summary>
internal enum ToggleState
{
	Disabled = 0,
	Enabled = 1,
}
