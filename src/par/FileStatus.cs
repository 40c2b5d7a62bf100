namespace NntpApp.par
{
	/// <summary>
	/// State of one file of a recovery set. Unknown means not checked yet; Found means the file is
	/// known (listed or downloadable) but not checked on disk; Renamed means complete under
	/// another name. CompletedFile and IncompleteFile are the names ArticleRepair uses.
	/// </summary>
	public enum FileStatus
	{
		Unknown = 0,
		Missing,
		Found,
		Incomplete,
		Complete,
		Renamed,
		CompletedFile = Complete,
		IncompleteFile = Incomplete
	}
}
