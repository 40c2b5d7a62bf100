/*
 * Tracks one PAR1 recovery set in a folder and repairs or renames its data files. Par files are
 * read first to learn the set ID, slice size and file descriptions; after that each scanned file
 * is matched against the descriptions by size and MD5 hashes, and the counters numSlicesTotal,
 * numSlicesFound and numSlicesRecovery drive GetRepairStatus. Files already examined are cached in
 * localFiles and their stat data in usedFiles, so later scans revisit only files whose FileVersion
 * reports a change. Repair moves blocking files aside, runs ReedSolomon with GaloisMath.G8 over a
 * SliceLocator, renames misnamed files, rescans and, once nothing needs repair, deletes duplicate
 * copies; listeners hear status-relevant changes through StatusChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using NntpApp.util;
using NntpApp.nntp;

namespace NntpApp.par {
	public class Par1Repair : ParRepair {

		/// <summary>
		/// Set by the first par file that is read successfully, then handed to Par1Reader.ReadFile
		/// for each later par file.
		/// </summary>
		MD5Hash recoverySetID;
		public ProgressStatus Progress = new ProgressStatus();
		/// <summary>
		/// Recovery volumes keyed by exponent (volume number minus one); a missing key reads as
		/// null, which ProcessParFile relies on to count each exponent once.
		/// </summary>
		Map<int, RecoverySlice> exponentToRecoverySlice = new Map<int, RecoverySlice>();
		/// <summary>
		/// Per-file scan state keyed by lowercased path, so paths differing only in case share one
		/// entry and its CheckedPar and CheckedData flags.
		/// </summary>
		Map<string, LocalFile> localFiles = new Map<string, LocalFile>();
		/// <summary>
		/// Stat snapshots, keyed by lowercased path, of the par and data files the set has used;
		/// CheckUsedFilesChanged compares against them to find files that changed on disk.
		/// </summary>
		Map<string, FileVersion> usedFiles = new Map<string, FileVersion>();
		string initialParFile;
		string folder;
		/// <summary>
		/// Volatile so scan loops running on another thread see Stop's request at their next check.
		/// </summary>
		volatile bool cancel = false;
		string parBasename;
		/// <summary>
		/// Bytes per slice, taken from the first data-bearing par volume; stays 0 until one is
		/// read, which makes UpdatedStatus fall back to summing file lengths.
		/// </summary>
		int sliceSize;
		/// <summary>
		/// Copied from the first par file that carries descriptions; while null the set is not yet
		/// known and most checks return early.
		/// </summary>
		List<FileDescription> fileDescriptions = null;
		/// <summary>
		/// Guards InitNumSlices so the totals are computed only once, on the first scan that has
		/// descriptions.
		/// </summary>
		bool initDescriptions;
		/// <summary>
		/// Each recoverable description counts as one slice because ProcessParFile sets NumSlices
		/// to 1; numSlicesFound sums found slices of recoverable descriptions and numSlicesRecovery
		/// counts entries in exponentToRecoverySlice.
		/// </summary>
		int numSlicesTotal = 0;
		int numSlicesFound = 0;
		int numSlicesRecovery = 0;
		/// <summary>
		/// Active repair engine, set and cleared under lock(this) so Stop can reach it while Repair
		/// runs.
		/// </summary>
		ReedSolomon repair;

		Par1Repair.StatusChangedDlg statusChangedHandler;

		/// <summary>
		/// Splits the path into folder and par base name; no file is read until InitialScan.
		/// </summary>
		public Par1Repair(string parFile) {
			this.folder = FileNameUtil.GetFolder(parFile);
			this.parBasename = Par2Util.GetPar1Basename(FileNameUtil.GetFilenameWithoutFolder(parFile));
			this.initialParFile = parFile;
		}

		public void Print() {
			foreach (FileDescription d in fileDescriptions) {
				Console.Write(d.FileName + "  " + d.Status);
				// The percentage uses integer division, e.g. 1 found of 3 slices prints 33%.
				if (d.Status == FileStatus.Incomplete)
					Console.Write(" " + (d.NumFoundSlices * 100 / d.NumSlices) + "%");
				Console.WriteLine();
			}
			Console.WriteLine();
			foreach (String s in usedFiles.Keys)
				Console.WriteLine(FileNameUtil.GetFilenameWithoutFolder(s));
			Console.WriteLine("numSlicesTotal = " + numSlicesTotal);
			Console.WriteLine("numSlicesFound = " + numSlicesFound);
			Console.WriteLine("numSlicesRecovery = " + numSlicesRecovery);
		}

		/// <summary>
		/// Descriptions must be known before data files can be matched, so par files come first and
		/// the method returns early while the set ID or descriptions are missing. Then each
		/// expected filename is checked, descriptions still Unknown get a computed status, and
		/// download history and the folder are scanned for renamed or new copies.
		/// </summary>
		public override void InitialScan() {
			ProcessParFile(initialParFile);
			if (cancel) return;

			if (!AllFileDescriptionsAvailable()) {
				FindOtherParFiles();
				if (cancel) return;
				if (!AllFileDescriptionsAvailable())
					return;
			}

			if (!initDescriptions) {
				initDescriptions = true;
				InitNumSlices();
				UpdatedStatus();
			}

			foreach (FileDescription desc in fileDescriptions) {
				if (cancel) return;
				try {
					String file = Path.Combine(folder, desc.FileName);
					if (File.Exists(file))
						FileCheck(file, false);
				} catch (Exception) { }
				// Moves every description out of Unknown even when its file is absent, so it shows
				// as Missing in the status.
				if (desc.Status == FileStatus.Unknown)
					UpdateFileStatus(desc);
			}

			Scan(DownloadHistory.Instance.GetNewFiles());
			ScanFolder();
			Scan(DownloadHistory.Instance.GetAllFiles(true, new TimeSpan(0, 0, 20)));
		}

		/// <summary>
		/// Errors on single files, or while enumerating the list, are swallowed so one unreadable
		/// file does not end the scan.
		/// </summary>
		void Scan(List<String> files) {
			try {
				foreach (String file in files) {
					if (cancel) return;
					if (IsIgnoredFile(file))
						continue;
					try {
						FileCheck(file, false);
					} catch (Exception) { }
				}
			} catch (Exception) { }
		}


		/// <summary>
		/// Only revisits files already used; new files in the folder are not looked at here.
		/// </summary>
		public override void QuickScan() {
			try {
				CheckUsedFilesChanged();
			} catch (Exception) { }
		}

		public override void ScanFolder() {
			try {
				CheckUsedFilesChanged();
				String[] filesInFolder = Directory.GetFiles(folder);
				foreach (String file in filesInFolder) {
					try {
						if (cancel) return;
						if (IsIgnoredFile(file))
							continue;
						FileCheck(file, false);
					} catch (Exception) { }
				}
			} catch (Exception) { }
		}

		/// <summary>
		/// alwaysCheckPar lets par1 files whose names lack the set's base name still be read as par
		/// files.
		/// </summary>
		public override void ScanNewFiles(List<String> files, bool alwaysCheckPar) {
			foreach (String file in files) {
				if (cancel) return;
				if (IsIgnoredFile(file))
					continue;
				try {
					FileCheck(file, alwaysCheckPar);
				} catch (Exception) { }
			}
		}

		/// <summary>
		/// A used file whose stat data changed is treated as unknown again: it is detached from
		/// descriptions, its recovery slices are dropped with numSlicesRecovery decremented, its
		/// cache entries are removed so GetLocalFile starts fresh, and if it still exists it is
		/// rechecked with par reading forced.
		/// </summary>
		void CheckUsedFilesChanged() {
			List<String> changedFiles = new List<String>();
			foreach (String file in usedFiles.Keys) {
				FileVersion ver = usedFiles[file];
				if (ver.IsChanged())
					changedFiles.Add(file);
			}
			if (changedFiles.Count == 0) return;

			//if file is no longer available -> resetFileDescription
			foreach (FileDescription desc in fileDescriptions) {
				foreach (String f in changedFiles)
					if (desc.RemoveFile(f))
						UpdateFileStatus(desc);
			}

			//remove par-slices of the updated files
			bool updateStatus = false;
			// Iterates over a copy because entries are removed from the map inside the loop.
			foreach (RecoverySlice slice in new List<RecoverySlice>(exponentToRecoverySlice.Values)) {
				bool contains = false;
				foreach (String f in changedFiles)
					if (String.Compare(slice.Par2File, f, true) == 0)
						contains = true;
				if (contains) {
					exponentToRecoverySlice.Remove(slice.Exponent);
					numSlicesRecovery--;
					updateStatus = true;
				}
			}
			if (updateStatus)
				UpdatedStatus();

			//remove from the two maps usedFiles, localFiles
			foreach (String file in changedFiles) {
				usedFiles.Remove(file);
				localFiles.Remove(file);
			}

			//rescan the changed files
			foreach (String file in changedFiles) {
				try {
					if (cancel) return;
					if (File.Exists(file))
						FileCheck(file, true);
				} catch (Exception) { }
			}
		}

		/// <summary>
		/// Reads matching par files one at a time and stops as soon as a set ID and descriptions
		/// are both known, leaving the remaining volumes to later scans.
		/// </summary>
		void FindOtherParFiles() {
			try {
				String[] filesInFolder = Directory.GetFiles(folder);
				foreach (String file in filesInFolder) {
					if (cancel) return;
					if (IsIgnoredFile(file))
						continue;
					if (CouldFileBelongToThisParSet(file)) {
						ProcessParFile(file);
						if (AllFileDescriptionsAvailable()) {
							break;
						}
					}
				}
			} catch (Exception) { }
		}

		/// <summary>
		/// CheckedPar makes this a one-time step per cache entry; CheckUsedFilesChanged resets it
		/// by dropping the entry. The file is recorded in usedFiles before parsing, so even a par
		/// that fails to read is watched for changes, and whatever state was set before an
		/// exception stays.
		/// </summary>
		void ProcessParFile(String file) {
			LocalFile localFile = GetLocalFile(file);
			try {
				if (localFile.CheckedPar)
					return;
				localFile.CheckedPar = true;
				if (!File.Exists(file))
					return;

				//store stat information for the access-time-modification skipper
				usedFiles.Add(file.ToLower(), new FileVersion(file));

				Par1File par = Par1Reader.ReadFile(file, recoverySetID);
				if (par == null)
					return;
				//set recoverySetID
				if (recoverySetID == null)
					recoverySetID = par.RecoverySetID;
				//set sliceLength
				if (sliceSize == 0 && par.IsData)
					this.sliceSize = (int)par.DataSize;
				// Saved so a newly added recovery slice can be detected below and reported.
				int tmpNumSlices = numSlicesRecovery; //for finding upper status change
				//set FileDescriptions
				if (par.FileDescriptions != null && fileDescriptions == null) {
					// Every description becomes one slice, and names pass through
					// SecurityUtil.CheckFilename before being joined to the folder.
					fileDescriptions = new List<FileDescription>(par.FileDescriptions);
					//fill up the gaps
					foreach (FileDescription d in fileDescriptions) {
						d.FileName = SecurityUtil.CheckFilename(d.FileName, true);
						d.FilePath = Path.Combine(folder, d.FileName);
						d.NumSlices = 1;
					}
				}
				//store exponentToRecoverySlice
				if (par.IsData) {
					//par1 does not use base-2 numbers
					int number = par.VolumeNumber - 1;
					// Only the first volume seen per exponent is kept and counted; e.g. volume 3
					// maps to exponent 2, and a second copy of volume 3 changes nothing.
					if (exponentToRecoverySlice[number] == null) {
						RecoverySlice slice = new RecoverySlice();
						slice.Par2File = file;
						slice.Exponent = number;
						slice.DataOffset = par.DataOffset;
						slice.DataLength = par.DataSize;
						exponentToRecoverySlice[number] = slice; //replace
						numSlicesRecovery++;
					}
				}
				// Also reports whenever the set has more than one description, even if no slice
				// was added.
				if (tmpNumSlices != numSlicesRecovery || fileDescriptions != null && fileDescriptions.Count > 1)
					UpdatedStatus();
			} catch (Exception) { }
		}

		bool AllFileDescriptionsAvailable() {
			if (recoverySetID == null)
				return false;
			if (fileDescriptions == null)
				return false;
			return true;
		}

		void InitNumSlices() {
			numSlicesTotal = 0;
			numSlicesFound = 0;
			foreach (FileDescription desc in fileDescriptions)
				if (desc.IsRecoverable)
					numSlicesTotal++;
		}

		/// <summary>
		/// Needs a par1 file name containing the base name as a case-sensitive substring.
		/// </summary>
		bool CouldFileBelongToThisParSet(String file) {
			if (!Par2Util.IsPar1File(file))
				return false;
			if (FileNameUtil.GetFilenameWithoutFolder(file).IndexOf(this.parBasename) == -1)
				return false;
			return true;
		}

		/// <summary>
		/// Par handling runs before the data test so a par file that supplies the descriptions lets
		/// the same call go on to match data. The data test runs at most once per cache entry and
		/// is skipped until descriptions exist; CheckedData is set in finally, so a file that
		/// throws is not retried until it changes.
		/// </summary>
		void FileCheck(String file, bool alwaysCheckPar) {
			if (CouldFileBelongToThisParSet(file) || alwaysCheckPar && Par2Util.IsPar1File(file))
				ProcessParFile(file);

			LocalFile localFile = GetLocalFile(file);
			if (localFile.CheckedData || fileDescriptions == null)
				return;
			try {
				_FileTest(localFile, file);
			} finally {
				localFile.CheckedData = true;
			}
		}

		LocalFile GetLocalFile(String file) {
			String key = file.ToLower();
			LocalFile localFile = localFiles[key];
			if (localFile == null) {
				localFiles[key] = localFile = new LocalFile(file); //inits LocalFile
			}
			return localFile;
		}

		/// <summary>
		/// Filters from cheap to costly: size, then the 16k hash (cached on the LocalFile), then
		/// the full MD5, computed only for files passing both earlier checks. A match adds the file
		/// to its description, updates status and records it in usedFiles.
		/// </summary>
		bool _FileTest(LocalFile lf, String file) {
			if (!File.Exists(file))
				return false;
			long size = new FileInfo(file).Length;
			if (!ExistsFileWithSize(size))
				return false;
			MD5Hash hash16k = lf.Hash16k;
			if (hash16k == null)
				hash16k = lf.Hash16k = FileDatabase.Instance.GetMD5Hash16k(file);
			if (!ExistsFileWith16kHashAndSize(hash16k, size))
				return false;
			MD5Hash hash = FileDatabase.Instance.GetMD5Hash(file, Progress);
			//find the fileDescription
			FileDescription desc = FindFileDescriptionByHashAndSize(hash16k, hash, size, file);
			if (desc != null) {
				desc.AddFoundFile(file);
				UpdateFileStatus(desc);

				//store stat information
				usedFiles.Add(file.ToLower(), new FileVersion(file));
				return true;
			}
			return false;
		}

		bool ExistsFileWithSize(long size) {
			foreach (FileDescription d in fileDescriptions)
				if (d.FileLength == size)
					return true;
			return false;
		}

		bool ExistsFileWith16kHash(MD5Hash hash) {
			foreach (FileDescription d in fileDescriptions)
				if (d.FileHash16K == hash)
					return true;
			return false;
		}

		bool ExistsFileWithHash(MD5Hash hash) {
			foreach (FileDescription d in fileDescriptions)
				if (d.FileHash == hash)
					return true;
			return false;
		}

		bool ExistsFileWith16kHashAndSize(MD5Hash hash16k, long size) {
			foreach (FileDescription d in fileDescriptions)
				if (d.FileLength == size && d.FileHash16K == hash16k)
					return true;
			return false;
		}

		/// <summary>
		/// Keeps the first full match, but a later match whose FileName equals the file's bare name
		/// wins; e.g. with identical descriptions a.bin and b.bin, a file found at .../b.bin is
		/// assigned to b.bin.
		/// </summary>
		FileDescription FindFileDescriptionByHashAndSize(MD5Hash hash16k, MD5Hash hash, long size, String path) {
			//find the best fileDescription
			//values with equal filenames are preferred
			FileDescription foundDesc = null;
			foreach (FileDescription d in fileDescriptions)
				if (d.FileLength == size && d.FileHash16K == hash16k && d.FileHash == hash)
					if (foundDesc == null || d.FileName == FileNameUtil.GetFilenameWithoutFolder(path)) //prefer equal filenames
						foundDesc = d;
			return foundDesc;
		}

		bool IsIgnoredFile(String file) {
			return file.EndsWith(".tmp");
		}

		/// <summary>
		/// Any found file gives Complete with all NumSlices found, else any found slice gives
		/// Incomplete, else Missing. Complete becomes Renamed when no found file sits at folder
		/// plus FileName (case-insensitive), yet still counts as found. Only the change in found
		/// slices is added to numSlicesFound, and only for recoverable descriptions; e.g. going
		/// from Missing with 0 to Complete with 1 adds 1.
		/// </summary>
		void UpdateFileStatus(FileDescription desc) {
			FileStatus status = FileStatus.Missing;
			int numFoundSlices = 0;
			if (desc.FoundFiles.Count >= 1) {
				status = FileStatus.Complete;
				numFoundSlices = desc.NumSlices;
			} else if (desc.FoundSlices.Count >= 1) {
				status = FileStatus.Incomplete;
				numFoundSlices = desc.FoundSlices.Count;
			}

			if (status == FileStatus.Complete) {
				String filename = Path.Combine(folder, desc.FileName);
				bool foundExactName = false;
				foreach (String file in desc.FoundFiles)
					if (String.Compare(file, filename, true) == 0) {
						foundExactName = true;
						break;
					}
				if (!foundExactName)
					status = FileStatus.Renamed;
			}

			int difference = numFoundSlices - desc.NumFoundSlices;
			if (desc.Status != status || desc.NumFoundSlices != numFoundSlices) {
				//use old stats for update
				desc.Status = status;
				desc.NumFoundSlices = numFoundSlices;
				if (desc.IsRecoverable) numSlicesFound += difference;
				UpdatedStatus();
			}
		}

		/// <summary>
		/// Changed files are rechecked first so the status matches the disk. CanRepair, CanRename
		/// and CanRejoin first move aside files occupying targets; only CanRepair calls the
		/// engine's Repair. Afterwards misnamed files are renamed, the folder is rescanned, and
		/// duplicates are deleted only if the set then needs no repair; other statuses return
		/// unchanged.
		/// </summary>
		public override RepairStatus Repair() {
			CheckUsedFilesChanged();
			RepairStatus status = GetRepairStatus();
			switch (status) {
				case RepairStatus.CanRepair:
				case RepairStatus.CanRename:
				case RepairStatus.CanRejoin:
					RenameExistingFiles();
					if (status == RepairStatus.CanRepair || status == RepairStatus.CanRejoin) {
						SliceLocator locator = InitSliceLocator();
						try {
							ReedSolomon r = new ReedSolomon(GaloisMath.G8);
							// Published under the same lock Stop uses, and cleared in finally so
							// Stop never calls into a finished engine.
							lock (this) repair = r;
							if (status == RepairStatus.CanRepair)
								r.Repair(locator, numSlicesTotal, sliceSize, exponentToRecoverySlice, Progress);
						} finally {
							lock (this) repair = null;
						}
					}
					RenameMisnamedFiles();
					ScanFolder();
					status = GetRepairStatus();
					if (status == RepairStatus.NoRepairNeeded)
						DeleteIncompleteFiles();
					return status;
				default:
					return status;
			}
		}

		/// <summary>
		/// For each description that is not Complete, a file already at its expected name has not
		/// been matched to it, so it is moved to the first free name.1 to name.999; if all are
		/// taken, name.999 is used. Failures other than RenameFileException are wrapped in one
		/// naming the blocked path.
		/// </summary>
		void RenameExistingFiles() {
			foreach (FileDescription desc in fileDescriptions) {
				if (desc.Status == FileStatus.Complete)
					continue;
				String file = Path.Combine(folder, desc.FileName);
				try {
					if (File.Exists(file)) {
						String newFile = null;
						for (int i = 1; i < 1000; i++) {
							newFile = Path.Combine(folder, desc.FileName + "." + i);
							if (!File.Exists(newFile))
								break;
						}
						RenameFile(file, newFile);
					}
				} catch (Errors.RenameFileException) {
					throw;
				} catch (Exception exc) {
					throw new Errors.RenameFileException(file, exc);
				}
			}
		}


		/**
		 * Renames Files
		 */
		void RenameMisnamedFiles() {
			// Moves the first found copy of each Renamed description to its expected name, then
			// recomputes status so it becomes Complete.
			foreach (FileDescription desc in fileDescriptions) {
				if (desc.Status != FileStatus.Renamed)
					continue;
				if (desc.FoundFiles.Count < 1)
					continue;
				String file = Path.Combine(folder, desc.FileName);
				RenameFile(desc.FoundFiles[0], file);
				UpdateFileStatus(desc);
			}
		}

		/// <summary>
		/// Builds one slice per description, keyed by SliceStartNumber: the source is the whole
		/// first found file, or Missing if none, and the destination is the whole file at FilePath.
		/// </summary>
		SliceLocator InitSliceLocator() {
			SliceLocator locator = new SliceLocator();
			foreach (FileDescription desc in fileDescriptions) {
				SliceLocator.SliceInfo info = locator.GetSlice(desc.SliceStartNumber);
				if (desc.FoundFiles.Count > 0) {
					String file = desc.FoundFiles[0];
					info.Missing = false;
					info.SrcPath = file;
					info.SrcOffset = 0;
					info.SrcLength = desc.FileLength;
				} else {
					info.Missing = true;
				}

				String filename = Path.Combine(folder, desc.FileName);
				info.DstPath = desc.FilePath;
				info.DstOffset = 0;
				info.DstLength = desc.FileLength;
			}
			return locator;
		}

		/// <summary>
		/// The disk rename comes first, so internal state changes only after Par2Util.RenameFile
		/// returns without throwing.
		/// </summary>
		void RenameFile(String srcFile, String dstFile) {
			//actually rename file
			Par2Util.RenameFile(srcFile, dstFile);
			//store new filename
			RenameFileInternally(srcFile, dstFile);
		}

		/// <summary>
		/// Re-keys every structure holding the old path; usedFiles gets a fresh FileVersion for the
		/// destination so the rename itself is not later seen as a change.
		/// </summary>
		void RenameFileInternally(String srcFile, String dstFile) {
			//fileDescriptions
			foreach (FileDescription d in fileDescriptions)
				d.RenameFile(srcFile, dstFile);
			//exponentToRecoverySlice
			foreach (RecoverySlice s in new List<RecoverySlice>(exponentToRecoverySlice.Values))
				if (String.Compare(s.Par2File, srcFile, true) == 0)
					s.Par2File = dstFile;
			//usedFiles
			String srcFileLower = srcFile.ToLower();
			String dstFileLower = dstFile.ToLower();
			FileVersion ver = usedFiles[srcFileLower];
			if (ver != null) {
				usedFiles.Remove(srcFileLower);
				usedFiles[dstFileLower] = new FileVersion(dstFile);
			}
			//localFiles
			LocalFile lfile = localFiles[srcFileLower];
			if (lfile != null) {
				lfile.Path = dstFile;
				localFiles.Remove(srcFileLower);
				localFiles[dstFileLower] = lfile;
			}
		}

		/// <summary>
		/// For each Complete description with more than one found copy, all copies are candidates,
		/// as are files holding its found slices; any candidate that is not some description's
		/// target path is deleted. CheckUsedFilesChanged then drops the deleted files from the
		/// internal state.
		/// </summary>
		void DeleteIncompleteFiles() {
			Set<String> completePathes = new Set<String>();
			Set<String> ignoreFiles = new Set<String>();
			foreach (FileDescription desc in fileDescriptions) {
				completePathes.Add(desc.FilePath.ToLower());

				if (desc.Status == FileStatus.Complete) {
					//if we don't delete complete/duplicate files, we need to ignore them later
					if (desc.FoundFiles.Count > 1) {
						foreach (String filename in desc.FoundFiles)
							ignoreFiles.Add(filename.ToLower());
					}
					foreach (List<FileDescription.Slice> sliceList in desc.FoundSlices.Values) {
						foreach (FileDescription.Slice s in sliceList)
							ignoreFiles.Add(s.File.ToLower());
					}
				}
			}
			bool needsFileCheck = false;
			foreach (String d in ignoreFiles) {
				if (!completePathes.Contains(d))
					try {
						needsFileCheck = true;
						File.Delete(d);
						FileUtil.CheckEmptyFolder(d);
					} catch (Exception) { }
			}

			if (needsFileCheck)
				CheckUsedFilesChanged();
		}

		/// <summary>
		/// Slices still lacking; e.g. 10 total, 7 found and 2 recovery volumes leave 1. Clamped to
		/// 0 because surplus recovery volumes would make it negative.
		/// </summary>
		public int GetNumMissingSlices() {
			int tmp = numSlicesTotal - numSlicesFound - numSlicesRecovery;
			tmp = Math.Max(0, tmp);
			return tmp;
		}

		/// <summary>
		/// Checked in order: no descriptions gives NeedMoreInfo; missing slices give NeedMorePars;
		/// fewer found than total with enough recovery gives CanRepair; all found but any Renamed
		/// gives CanRename; otherwise NoRepairNeeded.
		/// </summary>
		public RepairStatus GetRepairStatus() {
			if (fileDescriptions == null)
				return RepairStatus.NeedMoreInfo;
			if (GetNumMissingSlices() > 0)
				return RepairStatus.NeedMorePars;
			if (numSlicesFound < numSlicesTotal) {
				return RepairStatus.CanRepair;
			}

			bool hasUnnamedSlices = false;
			foreach (FileDescription desc in fileDescriptions)
				if (desc.Status == FileStatus.Renamed)
					hasUnnamedSlices = true;
			if (hasUnnamedSlices)
				return RepairStatus.CanRename;
			return RepairStatus.NoRepairNeeded;
		}

		/// <summary>
		/// Sets cancel once and stops a running engine, under the lock shared with Repair.
		/// </summary>
		public override void Stop() {
			lock (this) {
				if (!cancel) {
					cancel = true;
					if (repair != null)
						repair.Stop();
				}
			}
		}

		public delegate void StatusChangedDlg(RepairStatus status, long neededRepairBytes, List<FileDescription> fileDescriptions, long recoveryBytes);

		/// <summary>
		/// When more pars are needed, the shortfall is missing slices times slice size, e.g. 2 ×
		/// 50,000,000 = 100,000,000 bytes; before a slice size is known it is the total length of
		/// files not Found, Complete, Renamed or Unknown. recoveryBytes is slice size times
		/// recovery volumes held.
		/// </summary>
		void UpdatedStatus() {
			RepairStatus status = GetRepairStatus();
			long neededRepairBytes = 0;
			if (status == RepairStatus.NeedMorePars) {
				if (sliceSize > 0)
					neededRepairBytes = (long)GetNumMissingSlices() * sliceSize;
				else if (fileDescriptions != null) {
					foreach (FileDescription desc in fileDescriptions)
						if (desc.Status != FileStatus.Found &&
								desc.Status != FileStatus.Complete &&
								desc.Status != FileStatus.Renamed &&
								desc.Status != FileStatus.Unknown)
							neededRepairBytes += desc.FileLength;
				}
			}
			long recoveryBytes = (long)sliceSize * exponentToRecoverySlice.Count;
			if (statusChangedHandler != null) statusChangedHandler(status, neededRepairBytes, fileDescriptions, recoveryBytes);
		}

		/// <summary>
		/// Lock-free add and remove: build the new delegate from the current one and swap it in
		/// with CompareExchange, retrying if another thread changed the handler in between.
		/// </summary>
		public event StatusChangedDlg StatusChanged {
			add {
				StatusChangedDlg prev, dlg;
				do {
					prev = statusChangedHandler;
					dlg = (StatusChangedDlg)Delegate.Combine(prev, value);
				} while (Interlocked.CompareExchange(ref statusChangedHandler, dlg, prev) != prev);
			}
			remove {
				StatusChangedDlg prev, dlg;
				do {
					prev = statusChangedHandler;
					dlg = (StatusChangedDlg)Delegate.Remove(prev, value);
				} while (Interlocked.CompareExchange(ref statusChangedHandler, dlg, prev) != prev);
			}
		}

		/// <summary>
		/// Returns a copy of the lowercased keys, so callers cannot alter the set's bookkeeping.
		/// </summary>
		public override List<String> GetUsedFiles() {
			return new List<String>(usedFiles.Keys);
		}


	}
}
