using System;
using System.Collections.Generic;
using System.Text;

namespace NntpApp.util
{
	public static class ListUtil
	{
		static Random random = new Random();

		/// <summary>
		/// True for null and for an empty list.
		/// </summary>
		public static bool IsEmpty<T>(List<T> list)
		{
			return list == null || list.Count == 0;
		}

		public static string Join(List<string> list, string separator)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string s in list)
			{
				if (sb.Length > 0)
					sb.Append(separator);
				sb.Append(s);
			}
			return sb.ToString();
		}

		/// <summary>
		/// A random element, default(T) for an empty list.
		/// </summary>
		public static T SelectRandom<T>(List<T> list)
		{
			if (list.Count == 0)
				return default(T);
			lock (random)
			{
				return list[random.Next(list.Count)];
			}
		}

		/// <summary>
		/// New list of the first count elements, or of all if there are fewer.
		/// </summary>
		public static List<T> First<T>(int count, List<T> list)
		{
			return list.GetRange(0, Math.Min(count, list.Count));
		}

		public static List<T> Filter<T>(List<T> list, Predicate<T> keep)
		{
			return list.FindAll(keep);
		}

		public static bool ContainsAny<T>(List<T> list, Predicate<T> test)
		{
			return list.Exists(test);
		}

		/// <summary>
		/// Same length and equal elements at every position.
		/// </summary>
		public static bool Equals<T>(List<T> a, List<T> b)
		{
			if (a.Count != b.Count)
				return false;
			for (int i = 0; i < a.Count; i++)
			{
				if (!object.Equals(a[i], b[i]))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Consecutive batches of at most size elements, in list order.
		/// </summary>
		public static IEnumerable<List<T>> Split<T>(List<T> list, int size)
		{
			for (int i = 0; i < list.Count; i += size)
				yield return list.GetRange(i, Math.Min(size, list.Count - i));
		}
	}
}
