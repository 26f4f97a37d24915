using System.Threading;

/// <summary>
/// Logical clock of the live views: each reading is later than every earlier one, so times of
/// changes and maintenance can be compared.
/// </summary>
internal static class Clock
{
	private static long ticks;

	/// <summary>A new time, later than all earlier ones.</summary>
	internal static long Now
	{
		get { return Interlocked.Increment(ref ticks); }
	}
}
