using System;
using System.Diagnostics;

namespace C1
{
	/// <summary>
	/// Checks of method arguments; each throws the matching argument exception naming the parameter.
	/// </summary>
	internal static class Argument
	{
		[DebuggerStepThrough]
		public static void NotNull<T>(T value, string name)
		{
			if (value == null)
				throw new ArgumentNullException(name);
		}

		/// <summary>
		/// Like <see cref="NotNull{T}"/>, but returns the value, for use inside expressions.
		/// </summary>
		[DebuggerStepThrough]
		public static T ArgNotNull<T>(T value, string name)
		{
			NotNull(value, name);
			return value;
		}

		[DebuggerStepThrough]
		public static void NotLess(int value, int minimum, string name)
		{
			if (value < minimum)
				throw new ArgumentOutOfRangeException(name, value, null);
		}

		[DebuggerStepThrough]
		public static void NotGreater(int value, int maximum, string name)
		{
			if (value > maximum)
				throw new ArgumentOutOfRangeException(name, value, null);
		}

		[DebuggerStepThrough]
		public static void ThrowIf(bool condition, string name)
		{
			ThrowIf(condition, name, null);
		}

		[DebuggerStepThrough]
		public static void ThrowIf(bool condition, string name, string message)
		{
			if (condition)
				throw new ArgumentException(message, name);
		}
	}
}
