using System;
using System.Reflection;

/// <summary>
/// Shallow copies of objects.
/// </summary>
internal static class ShallowCopy
{
	private static readonly Func<object, object> memberwiseClone = (Func<object, object>)Delegate.CreateDelegate(
		typeof(Func<object, object>), typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic));

	/// <summary>
	/// Returns a field-by-field copy of the value; null stays null.
	/// </summary>
	internal static T Of<T>(T value)
	{
		if (value == null)
			return value;
		return (T)memberwiseClone(value);
	}
}
