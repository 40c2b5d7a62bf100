using System.Threading;

namespace NntpApp.util
{
	/// <summary>
	/// Asks a thread started by ThreadUtil to end.
	/// </summary>
	public delegate void ThreadStop(Thread thread);
}
