/*
 * Returns the later of two DateTimes; when they are equal, gives b.
 */
using System;

namespace NntpApp.util
{
	public static class DateUtil
	{
		public static DateTime Max(DateTime a, DateTime b)
		{
			return a > b ? a : b;
		}
	}
}
