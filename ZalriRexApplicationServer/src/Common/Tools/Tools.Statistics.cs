using System;
using System.Globalization;

namespace Common.Tools
{
	/// <summary>Dates as the dispatcher's array values.</summary>
	public static partial class DateTimeTools
	{
		/// <summary>The date as a sortable invariant text (round-trip format).</summary>
		public static string ToArrayString(DateTime value)
		{
			return value.ToString("o", CultureInfo.InvariantCulture);
		}
	}

	public static partial class ArrayTools
	{
		/// <summary>A new array: the first array's items followed by the second's.</summary>
		public static T[] AddArrayToArray<T>(T[] first, T[] second)
		{
			first = first ?? new T[0];
			second = second ?? new T[0];
			T[] result = new T[first.Length + second.Length];
			Array.Copy(first, result, first.Length);
			Array.Copy(second, 0, result, first.Length, second.Length);
			return result;
		}
	}
}
