using System.Collections.Generic;
using System.Linq;

namespace Alsano.CommonUtils.Extensions
{
	public static class Extensions
	{
		/// <summary>
		/// Determines whether two sequences  have at least one common item.
		/// </summary>
		/// <param name="me">List T</param>
		/// <param name="items">Add more params</param>
		public static bool ContainsAny<T>(this IEnumerable<T> me, params T[] items)
		{
			// A null sequence throws here; duplicates do not change the result.
			return me.Intersect(items).Any();
		}

		/// <summary>
		/// Determines whether an object is any of the following.
		/// </summary>
		public static bool In<T>(this T me, params T[] items) => items.Contains(me);
		/// <summary>
		/// Truncates to at most n characters; a null or empty input is returned unchanged, and a
		/// negative n throws.
		/// </summary>
		public static string LimitString(this string input, int n)
		{
			// If the input string is null or empty, return the input as is.
			if (string.IsNullOrEmpty(input))
			{
				return input;
			}

			// If the length of the input string exceeds n, return the first n characters.
			if (input.Length > n)
			{
				return input.Substring(0, n);
			}

			// If the input string is n characters or fewer, return the input as is.
			return input;
		}
	}
}
