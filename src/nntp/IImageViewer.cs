namespace NntpApp.nntp
{
	/// <summary>
	/// A window showing downloaded images; PlatformSpecific reuses an open one.
	/// </summary>
	public interface IImageViewer
	{
		bool IsDisposed { get; }

		void Clear();
	}
}
