/*
 * Holds the header fields and file list parsed from one PAR version 1 volume; Print writes them to
 * the console.
 */
using System;

namespace NntpApp.par
{
	public class Par1File
	{
		public long Version;
		public int VolumeNumber;
		public int NumberOfFiles;
		public MD5Hash RecoverySetID;
		public System.Collections.Generic.List<FileDescription> FileDescriptions;
		/// <summary>
		/// IsData is true only when both DataOffset and DataSize are positive, and Print shows
		/// those two fields only then.
		/// </summary>
		public bool IsData;
		public long DataOffset;
		public long DataSize;
		
		public Par1File()
		{
		}
		
		public void Print()
		{
			System.Console.WriteLine("VolumeNumber = " + VolumeNumber);
			System.Console.WriteLine("NumberOfFiles = " + NumberOfFiles);
			System.Console.WriteLine("IsData = " + IsData);
			if (IsData) {
				System.Console.WriteLine("DataOffset = " + DataOffset);
				System.Console.WriteLine("DataSize = " + DataSize);
			}
			if (FileDescriptions != null) {
				foreach (FileDescription entry in FileDescriptions) {
					System.Console.WriteLine(entry.FileName + ", " +
						entry.FileLength + ", " +
						entry.FileHash + (entry.IsRecoverable ? ", " + entry.SliceStartNumber : ""));
				}
			}
		}
	}
}
