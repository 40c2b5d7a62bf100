/*
 * Base for readers that turn a verification file into a list of expected file entries.
 */
using System.Collections.Generic;

namespace NntpApp.nntp.verify
{
	public abstract class Verifier
	{
		public abstract List<VerifyFileInfo> GetFileInfos(string verifyFile);
    }
}
