using System;
using System.Collections.Generic;

namespace NntpApp.util
{
	/// <summary>
	/// Comparer that orders by the key returned from Get and, on a tie, by the key from Get2.
	/// A null key sorts before any other key.
	/// </summary>
	public abstract class DelegateComparer<T> : IComparer<T>
	{
		public abstract IComparable Get(T t);

		/// <summary>
		/// Second sort key; the default null leaves ties as they are.
		/// </summary>
		public virtual IComparable Get2(T t)
		{
			return null;
		}

		public int Compare(T a, T b)
		{
			int result = Compare(Get(a), Get(b));
			if (result == 0)
				result = Compare(Get2(a), Get2(b));
			return result;
		}

		private static int Compare(IComparable a, IComparable b)
		{
			if (a == null)
				return b == null ? 0 : -1;
			if (b == null)
				return 1;
			return a.CompareTo(b);
		}
	}
}
