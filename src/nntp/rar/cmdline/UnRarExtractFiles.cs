/*
 * Extracts a whole archive into TargetFolder by running unrar's x command and scanning its output.
 * Each member line that starts with "Extracting" sends the file name to Progress. The run counts
 * as a success only if "All OK" appeared, no "Total errors:" line appeared and standard error
 * stayed blank. Recognized error text on standard error throws UnRarError instead of returning.
 */
using System;
using System.IO;
using NntpApp.util;

namespace NntpApp.nntp.rar.cmdline {
	public class UnRarExtractFiles {
		public string RarFile;
		public string TargetFolder;
		public string Password;
		public ProgressDlg Progress;
		public delegate void ProgressDlg (string fileName);
		
		bool isErrorOutput, isSuccess, isError;

		public bool Run () {
			// The trailing separator is written back to the TargetFolder field.
			if (!(TargetFolder.EndsWith (Path.DirectorySeparatorChar.ToString ())))
				TargetFolder += Path.DirectorySeparatorChar;
			isErrorOutput = false;
			isSuccess = false;
			isError = false;

			// An empty or null password yields -p-; otherwise the escaped password is quoted after
			// -p.
			string param = "x -v" 
				+ (Password == null || Password.Length == 0 ? " -p-" : " -p\"" + UnRarCmdUtil.Esc (Password) + "\"")
				+ " -y -o+ -- \"" + UnRarCmdUtil.Esc (RarFile) + "\" \"" + UnRarCmdUtil.Esc (TargetFolder) + "\"";

			UnRarCommand cmd = new UnRarCommand (param);
			cmd.Call ();
			try {
				string line;
				bool isErrorLine;
				while (cmd.ReadLine (out line, out isErrorLine))
					if (isErrorLine) {
						if (line.Trim ().Length > 0)
							isErrorOutput = true;
						UnRarCmdUtil.CheckError (line);
					} else if (line.StartsWith ("Extracting ")) {
						// "Extracting from" lines are skipped. For others, three spaces separate
						// the name from the status, e.g. "Extracting  a.txt     OK" trims to
						// "a.txt     OK" and is cut to "a.txt".
						if (!line.StartsWith ("Extracting from ")) {
							string file = line.Substring ("Extracting ".Length).Trim ();
							int idx = file.IndexOf ("   ");
							if (idx != -1)
								file = file.Substring (0, idx);
							if (file.Length > 0 && Progress != null)
								Progress (file);
						}
					} else if (line.StartsWith ("Total errors: "))
						isError = true;
					else if (line.StartsWith ("All OK"))
						isSuccess = true;
			} finally {
				cmd.Finished ();
			}
			return !isErrorOutput && isSuccess && !isError;
		}

	}
}
