/*
 * Abstract repair engine with scanning steps, a Repair call that reports a RepairStatus, a Stop
 * request and a list of the files it used.
 */
using System.Collections.Generic;

using NntpApp.util;
using NntpApp.task;

namespace NntpApp.par
{
	public abstract class ParRepair
	{
		public abstract void InitialScan();
		public abstract void QuickScan();
		public abstract void ScanNewFiles(List<string> files, bool alwaysCheckPar);
		public abstract void ScanFolder();
		public abstract RepairStatus Repair();
		public abstract void Stop();
		public abstract List<string> GetUsedFiles();
	}
}
