/*
 * Extension helpers for string and StringBuilder: culture-invariant formatting, appending a
 * sequence, lazy splitting, lowering the first letter, substring search inside a StringBuilder,
 * and bracket matching. The shorter IndexOf and FindClosingBracket overloads fill in defaults and
 * defer to the fullest overload. The helpers share no state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace C1
{
	[EditorBrowsable (EditorBrowsableState.Never)]
	public static class StringExtensions
	{
		public static StringBuilder AppendAll<T> (this StringBuilder builder, IEnumerable<T> elements)
		{
			Argument.NotNull (builder, "builder");
			// A null sequence is treated as empty, so the builder is returned unchanged.
			if (elements != null)
				foreach (var element in elements)
					builder.Append (element);
			return builder;
		}

		public static string InvariantFormat (this string format, params object[] args)
		{
			return string.Format (CultureInfo.InvariantCulture, format, args);
		}

		public static string InvariantFormat (this string format, object arg1, object arg2, object arg3, object arg4)
		{
			return string.Format (CultureInfo.InvariantCulture, format, arg1, arg2, arg3, arg4);
		}

		public static string InvariantFormat (this string format, object arg1, object arg2, object arg3)
		{
			return string.Format (CultureInfo.InvariantCulture, format, arg1, arg2, arg3);
		}

		public static string InvariantFormat (this string format, object arg1, object arg2)
		{
			return string.Format (CultureInfo.InvariantCulture, format, arg1, arg2);
		}

		public static string InvariantFormat (this string format, object arg1)
		{
			return string.Format (CultureInfo.InvariantCulture, format, arg1);
		}

		public static IEnumerable<string> LinqSplit (this string text, string separator)
		{
			return LinqSplit (text, separator, 0);
		}

		public static IEnumerable<string> LinqSplit (this string text, string separator, int startIndex)
		{
			do
			{
				// Empty pieces are dropped, so "a,,b" split on "," yields "a" then "b". An empty
				// text yields one empty string.
				var pos = text.IndexOf (separator, startIndex);
				if (pos == -1)
				{
					yield return text.Substring (startIndex);
					yield break;
				}
				if (pos > startIndex)
					yield return text.Substring (startIndex, pos - startIndex);
				startIndex = pos + separator.Length;
			}
			while (startIndex < text.Length);
		}

		public static string MakeFirstLetterLower (this string text)
		{
			// Empty text and text already starting lowercase come back as the same instance.
			if (text.Length == 0 || char.IsLower (text[0]))
				return text;
			return char.ToLower (text[0]).ToString () + text.Substring (1);
		}

		public static int IndexOf (this StringBuilder sb, string value)
		{
			return sb.IndexOf (value, 0);
		}

		public static int IndexOf (this StringBuilder sb, string value, int startAt)
		{
			return sb.IndexOf (value, startAt, sb.Length - startAt);
		}

		public static int IndexOf (this StringBuilder sb, string value, int startAt, int count)
		{
			if (sb.Length == 0)
				return -1;
			// An empty value matches at startAt without checking the range.
			if (value.Length == 0)
				return startAt;

			// Only count start positions are tried, but a match may extend past startAt + count up
			// to the builder's end. For "abcd", "cd", startAt 0 and count 3, the match is found at
			// i = 2.
			for (int i = 0; i < count; ++i)
			{
				var found = true;
				for (int j = 0; j < value.Length; ++j)
					if (startAt + i + j >= sb.Length || sb [startAt + i + j] != value [j])
					{
						found = false;
						break;
					}

				if (found)
					return startAt + i;
			}
			return -1;
		}

		public static int FindClosingBracket (this StringBuilder text, int startAt)
		{
			return text.FindClosingBracket (startAt, '(', ')');
		}

		public static int FindClosingBracket (this StringBuilder text, int startAt, char openingBracket, char closingBracket)
		{
			// startAt is the position just after an opening bracket, so the level starts at 1. For
			// "f(a(b))" with startAt 2, the result is 6, and an unbalanced text yields -1.
			var index = startAt - 1;
			for (var level = 1; level > 0; )
			{
				if ((++index) >= text.Length)
					return -1;
				if (text [index] == openingBracket)
					level++;
				else if (text [index] == closingBracket)
					level--;
			}
			return index;
		}
	}
}
