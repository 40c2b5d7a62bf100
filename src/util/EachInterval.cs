using System;

namespace NntpApp.util
{
	/// <summary>
	/// Check returns true at most once per interval, the first time once the interval has passed
	/// since construction.
	/// </summary>
	public class EachInterval
	{
		TimeSpan interval;
		DateTime last;

		public EachInterval(TimeSpan interval)
		{
			this.interval = interval;
			this.last = DateTime.Now;
		}

		public bool Check()
		{
			DateTime now = DateTime.Now;
			lock (this)
			{
				if (now - last < interval)
					return false;
				last = now;
				return true;
			}
		}
	}
}
