namespace NntpApp.nntp.rar.cmdline {
	/// <summary>
	/// Kind of an error line of the unrar command line tool.
	/// </summary>
	public enum UnRarErrorCode {
		Unknown = 0,
		Encrypted,
		CrcFailed,
		IOError
	}
}
