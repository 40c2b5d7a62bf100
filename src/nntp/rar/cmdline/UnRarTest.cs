using System;
using NntpApp.util;

namespace NntpApp.nntp.rar.cmdline {
	public class UnRarTest {

		public UnRarTest () {
		}

		public bool Run () {
			try {
				UnRarCommand cmd = new UnRarCommand (string.Empty);
				cmd.Call ();
				bool isErr = false, isUnrar = false, isCopy = false, isUsage = false;
				while (true) {
					string line;
					bool err;
					if (!cmd.ReadLine (out line, out err))
						break;
					line = line.Trim ();
					if (err) {
						if (line.Length > 0)
							isErr = true;
					} else {
						line = line.ToLower ();
						if (line.Contains ("unrar"))
							isUnrar = true;
						if (line.Contains ("copyright"))
							isCopy = true;
						if (line.Contains ("usage"))
							isUsage = true;
					}
				}
				return !isErr && isUnrar && isCopy && isUsage;
			} catch (Exception e) {
				AppLog.Log (e);
				return false;
			}
		}
	}
}
