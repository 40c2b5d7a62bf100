/*
 * Locates and rebuilds the files of one PAR2 recovery set inside a single folder. Par2 files are
 * read into maps of file descriptions, per-file slice checksums (IFSC packets) and recovery
 * slices. Once the main packet and every listed description are known, the descriptions are frozen
 * into a sorted list and given global slice numbers, and a FileScanner is built from the
 * checksums. Candidate files are matched either whole, by size and hashes, or slice by slice
 * through the scanner, and each match adjusts the found-slice count that GetRepairStatus and
 * StatusChanged report. Repair moves wrong files aside, runs ReedSolomon, renames misnamed copies
 * and deletes leftovers, while Stop's cancel flag is polled by every scan loop.
 */
using System.Threading;
using System.Collections.Generic;
using System;
using System.IO;
using System.Security.Cryptography;
using NntpApp.util;

namespace NntpApp.par
{
    public class Par2Repair : ParRepair
    {
		/// <summary>
		/// Quick matches only whole files (unless the 16k hash matches a description); Full also
		/// runs the slice scanner; Auto becomes Full only for files whose name resembles a
		/// described file; AutoSkip does the same but skips the file entirely otherwise.
		/// </summary>
		private enum ScanMode { Quick, Full, Auto, AutoSkip };

		/// <summary>
		/// neededRepairBytes is nonzero only for NeedMorePars; foundRecoveryBytes is sliceSize
		/// times the number of recovery slices held; the description list is null until all
		/// descriptions have been collected.
		/// </summary>
		public delegate void StatusChangedDlg(RepairStatus status, long neededRepairBytes, List<FileDescription> fileDescriptions, long foundRecoveryBytes);

        /// <summary>
        /// Lock-free add and remove: the combined delegate is swapped in only if
        /// statusChangedHandler is still the value read. Otherwise the loop retries, so concurrent
        /// subscribers are not lost.
        /// </summary>
        public event StatusChangedDlg StatusChanged
        {
            add
            {
                StatusChangedDlg current, updated;
                do
                {
                    current = statusChangedHandler;
                    updated = (StatusChangedDlg)Delegate.Combine(current, value);
                }
                while (!ReferenceEquals(
                           Interlocked.CompareExchange(ref statusChangedHandler, updated, current), current));

            }
            remove
            {
                StatusChangedDlg current, updated;
                do
                {
                    current = statusChangedHandler;
                    updated = (StatusChangedDlg)Delegate.Remove(current, value);
                }
                while (!ReferenceEquals(
                           Interlocked.CompareExchange(ref statusChangedHandler, updated, current), current));
            }
        }
        /// <summary>
        /// Only records the folder, the par basename used for the substring match in
        /// CouldFileBelongToThisParSet, and the starting par file; no file is read until
        /// InitialScan.
        /// </summary>
        public Par2Repair(string parFile)
        {
            folder = FileNameUtil.GetFolder(parFile);
            parBasename = Par2Util.GetPar2Basename(
                            FileNameUtil.GetFilenameWithoutFolder(parFile));
            initialParFile = parFile;
        }
		public void Print()
		{
			foreach (FileDescription fd in fileDescriptions)
			{
				Console.Write(fd.FileName + "  " + fd.Status.ToString());
				if (fd.Status == FileStatus.Incomplete)
					Console.Write(" " + fd.NumFoundSlices*100/fd.NumSlices + "%");
				Console.WriteLine();
			}
			Console.WriteLine();
			foreach (string file in usedFiles.Keys) Console.WriteLine(NntpApp.util.FileNameUtil.GetFilenameWithoutFolder(file));
			Console.WriteLine("numSlicesTotal = " + numSlicesTotal);
			Console.WriteLine("numSlicesFound = " + numSlicesFound);
			Console.WriteLine("numSlicesRecovery = " + numSlicesRecovery);
		}

        /// <summary>
        /// Can be called again: while descriptions are incomplete it returns before any data scan,
        /// and the initDescriptions flag makes the list, slice numbering and scanner get built only
        /// once.
        /// </summary>
        public override void InitialScan()
        {
            ProcessPar2File(initialParFile);
            if (cancel)
                return;

            // Other par2 files of the set are read only when the first one lacked the main packet
            // or some description.
            if (!AllFileDescriptionsAvailable())
            {
                FindOtherParFiles();
                if (cancel)
                    return;
                if (!AllFileDescriptionsAvailable())
                    return;
            }

            // Order matters: slice numbers from InitNumSlices must exist before InitFileScanner
            // maps checksums to them.
            if (!initDescriptions)
            {
                initDescriptions = true;
                InitListOfFileDescription();
                InitNumSlices();
                InitFileScanner();
                UpdatedStatus();
            }

            // Files already at their expected names are checked first; recoverable ones get a full
            // slice scan, the rest only a whole-file match.
            foreach (FileDescription fileDesc in fileDescriptions)
            {
                if (cancel) return;
                try
                {
                    string path = Path.Combine(folder, fileDesc.FileName);
                    if (File.Exists(path))
                        FileCheck(path, fileDesc.IsRecoverable ? ScanMode.Full : ScanMode.Quick, false);
                }
                catch (Exception) { }
                // Gives descriptions with no matching file the status Missing, which also counts
                // toward the reported status.
                if (fileDesc.Status == FileStatus.Unknown) UpdateFileStatus(fileDesc);
            }

            // Newly downloaded files are scanned only when their name resembles a described file,
            // then the folder, then download-history files with a 20-second span.
            Scan(NntpApp.nntp.DownloadHistory.Instance.GetNewFiles(), ScanMode.AutoSkip);
            ScanFolder();
            Scan(NntpApp.nntp.DownloadHistory.Instance.GetAllFiles(true, new TimeSpan(0,0,20)), ScanMode.AutoSkip);
        }

	    /// <summary>
	    /// Per-file errors are swallowed so one unreadable file does not stop the scan; cancel is
	    /// polled before each file.
	    /// </summary>
	    private void Scan(List<string> files, ScanMode scanMode)
	    {
		    string scanningStr = Resources.Instance.GetString("status_scanning");
		    try
            {
			    foreach (string file in files)
                {
				    if (cancel) return;
				    if (IsIgnoredFile(file)) continue;

				    Progress.Title = scanningStr;
				    try
                    {
					    FileCheck(file, scanMode, false);
				    }
                    catch (Exception) { }
			    }
			    // Runs after the loop so the scanner is rebuilt at most once even if several files
			    // brought new IFSC packets.
			    CheckNewIFSC();
		    }
            catch (Exception) { }
	    }

        /// <summary>
        /// Only re-examines files already in use whose version has changed; unknown files are not
        /// looked at.
        /// </summary>
        public override void QuickScan()
        {
            try
            {
                CheckUsedFilesChanged();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Changed files are handled first so their stale slices are dropped before the folder is
        /// re-tested; files already data-checked are skipped inside FileCheck.
        /// </summary>
        public override void ScanFolder()
        {
            try
            {
                CheckUsedFilesChanged();
                string[] files = Directory.GetFiles(folder);
                foreach (string file in files)
                {
                    if (cancel) return;
                    if (IsIgnoredFile(file)) continue;
                    try
                    {
                        FileCheck(file, ScanMode.Auto, false);
                    }
                    catch (Exception) { }
                }
                CheckNewIFSC();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// alwaysCheckPar lets par2 files whose names do not contain the set basename still be read
        /// for packets.
        /// </summary>
        public override void ScanNewFiles(List<string> files, bool alwaysCheckPar)
        {
            foreach (string file in files)
            {
                if (cancel) return;
                if (IsIgnoredFile(file)) continue;
                try
                {
                    FileCheck(file, ScanMode.Auto, alwaysCheckPar);
                }
                catch (Exception) { }
            }
            CheckNewIFSC();
        }

        /// <summary>
        /// Undoes every use of files whose FileVersion reports a change, then re-tests those that
        /// still exist.
        /// </summary>
        private void CheckUsedFilesChanged()
        {
            List<string> changedFiles = new List<string>();
            FileVersion version;
            foreach (string file in usedFiles.Keys)
            {
                version = usedFiles[file];
                if (version.IsChanged())
                    changedFiles.Add(file);
            }
            if (changedFiles.Count == 0)
                return;

            // A description is re-evaluated only if the changed file was actually one of its
            // sources.
            foreach (FileDescription fileDesc in fileDescriptions)
            {
                foreach (string file in changedFiles)
                    if (fileDesc.RemoveFile(file))
                        UpdateFileStatus(fileDesc);
            }

            bool hasRecoveryChanged = false;
            // The values are copied to a list because recovery slices are removed from the map
            // during the loop; each removal lowers numSlicesRecovery so GetNumMissingSlices stays
            // consistent.
            foreach (RecoverySlice slice in (new List<RecoverySlice>(exponentToRecoverySlice.Values)))
            {
                bool isChanged = false;
                foreach (string file in changedFiles)
                    if (String.Compare(slice.Par2File, file, true) == 0)
                        isChanged = true;
                if (isChanged)
                {
                    exponentToRecoverySlice.Remove(slice.Exponent);
                    numSlicesRecovery--;
                    hasRecoveryChanged = true;
                }
            }
            if (hasRecoveryChanged)
                UpdatedStatus();

            // Removing the LocalFile entry clears its CheckedPar and CheckedData flags, so the
            // next FileCheck reads the file afresh.
            foreach (string file in changedFiles)
            {
                usedFiles.Remove(file);
                localFiles.Remove(file);
            }

            foreach (string file in changedFiles)
            {
                try
                {
                    if (cancel) return;
                    // alwaysCheckPar is true so a changed par2 file is re-read for packets even if
                    // its name no longer matches the basename.
                    if (File.Exists(file))
                        FileCheck(file, ScanMode.Auto, true);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// IFSC packets that arrive after the scanner was built would leave their slices
        /// unsearchable; this rebuilds the scanner and re-tests every previously data-checked file
        /// in the folder.
        /// </summary>
        private void CheckNewIFSC()
        {
            // Also skipped before initialisation, when newIFSCPackets is still null.
            if (newIFSCPackets == null || newIFSCPackets.Count == 0 || fileDescriptions == null) return;
            try
            {
                InitFileScanner();
                string[] files = Directory.GetFiles(folder);
                foreach (string file in files)
                {
                    if (cancel) return;
                    if (IsIgnoredFile(file)) continue;
                    try
                    {
                        LocalFile lf = GetLocalFile(file);
                        if (lf.CheckedData)
                        {
                            // Clearing the flag is what lets FileCheck re-test the file instead of
                            // returning early.
                            lf.CheckedData = false;
                            FileCheck(file, ScanMode.Auto, false);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            finally
            {
                // Cleared in finally so the same packets do not trigger another full rescan even
                // after an error.
                newIFSCPackets.Clear();
            }
        }
        /// <summary>
        /// Candidates are par2 files whose name contains the basename of the first par file,
        /// case-insensitively.
        /// </summary>
        private void FindOtherParFiles()
        {
            try
            {
                string[] files = Directory.GetFiles(folder);
                foreach (string file in files)
                {
                    if (cancel) return;
                    if (IsIgnoredFile(file)) continue;
                    if (CouldFileBelongToThisParSet(file))
                        ProcessPar2File(file);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// CheckedPar is set before reading, so each par file is read at most once per LocalFile
        /// entry even if reading fails.
        /// </summary>
        private void ProcessPar2File(string file)
        {
            LocalFile lf = GetLocalFile(file);
            try
            {
                if (lf.CheckedPar) return;
                lf.CheckedPar = true;

                if (!File.Exists(file))
                    return;

                // Registering the file in usedFiles lets CheckUsedFilesChanged notice later
                // changes to it.
                usedFiles.Add(file.ToLower(), new FileVersion(file));

                // Before the set ID is known it is passed as null; afterwards the reader is given
                // it so only packets of this set come back.
                List<Par2Packet> packets = Par2Reader.ReadPacketsFromFile(file, recoverySetID);
                if (packets.Count == 0)
                    return;

                // The first par file with packets fixes the recovery set; its packets are filtered
                // again because they were read without an ID.
                if (recoverySetID == null)
                {
                    recoverySetID = Par2Reader.GetRecoverySetID(packets);
                    packets = Par2Reader.FilterRecoverySetID(packets, recoverySetID);

                    // Hook for subclasses; refusing the set sets cancel, which stops all later
                    // scans.
                    if (!ConfirmProcessRecoverySet(recoverySetID))
                    {
                        cancel = true;
                        return;
                    }
                }

                // StatusChanged fires only when new recovery slices were added.
                int lastExponentCount = numSlicesRecovery;
                ProcessPar2Packets(packets, file);
                if (lastExponentCount != numSlicesRecovery)
                    UpdatedStatus();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Descriptions, IFSC packets and recovery slices are kept first-seen-wins by file ID or
        /// exponent; the main packet simply overwrites the file ID lists and slice size each time.
        /// </summary>
        private void ProcessPar2Packets(List<Par2Packet> packets, string currentFile)
        {
            foreach (Par2Packet pkt in packets)
            {
                if (pkt is Par2PktFileDescription)
                {
                    Par2PktFileDescription desc = (Par2PktFileDescription)pkt;
                    if (!fileIDToDescription.ContainsKey(desc.FileID))
                    {
                        FileDescription fd = new FileDescription();
                        // The sanitised name is used for all paths, while the original name from
                        // the packet is kept separately.
                        fd.FileName = SecurityUtil.CheckFilename(desc.FileName, true);
                        fd.FileNameOriginal = desc.FileName;
                        fd.FilePath = Path.Combine(folder, fd.FileName);
                        fd.FileLength = desc.FileLength;
                        fd.FileID = desc.FileID;
                        fd.FileHash = desc.FileHash;
                        fd.FileHash16K = desc.FileHash16k;
                        fd.Status = FileStatus.Unknown;
                        fileIDToDescription[desc.FileID] = fd;
                    }
                }
                else if (pkt is Par2PktIFSC)
                {
                    Par2PktIFSC ifsc = (Par2PktIFSC)pkt;
                    if (!fileIDToIFSCPkt.ContainsKey(ifsc.FileID))
                    {
                        fileIDToIFSCPkt[ifsc.FileID] = ifsc;
                        // newIFSCPackets is null until InitFileScanner runs, so packets seen
                        // earlier are not queued but are included when the scanner is first built.
                        if (newIFSCPackets != null)
                            newIFSCPackets.Add(pkt);
                    }
                }
                else if (pkt is Par2PktMain)
                {
                    Par2PktMain main = (Par2PktMain)pkt;
                    recoveryFileIDs = main.RecoveryFileIDs;
                    nonRecoveryFileIDs = main.NonRecoveryFileIDs;
                    sliceSize = (int)main.SliceSize;
                }
                else if (pkt is Par2PktRecoverySlice)
                {
                    Par2PktRecoverySlice slice = (Par2PktRecoverySlice)pkt;
                    int exp = slice.Exponent;
                    // Duplicate exponents from several par2 files count once, so numSlicesRecovery
                    // equals the number of distinct exponents held.
                    if (!exponentToRecoverySlice.ContainsKey(exp))
                    {
                        RecoverySlice rs = new RecoverySlice();
                        rs.Exponent = exp;
                        rs.DataOffset = slice.DataOffset;
                        rs.DataLength = slice.DataLength;
                        rs.Par2File = currentFile;
                        exponentToRecoverySlice[exp] = rs;
                        numSlicesRecovery++;
                    }
                }
            }
        }
        private FileDescription GetFileDescription(MD5Hash fileID)
        {
            return fileIDToDescription[fileID];
        }

        /// <summary>
        /// True only once the main packet has been read (recoverySetID known, sliceSize nonzero)
        /// and a description exists for every file ID it lists.
        /// </summary>
        private bool AllFileDescriptionsAvailable()
        {
            if (recoverySetID == null || sliceSize == 0)
                return false;
            foreach (MD5Hash hash in recoveryFileIDs)
                if (!fileIDToDescription.ContainsKey(hash)) return false;
            foreach (MD5Hash hash in nonRecoveryFileIDs)
                if (!fileIDToDescription.ContainsKey(hash)) return false;
            return true;
        }
        /// <summary>
        /// Relies on AllFileDescriptionsAvailable having returned true, since GetFileDescription is
        /// a direct map lookup.
        /// </summary>
        private void InitListOfFileDescription()
        {
            fileDescriptions = new List<FileDescription>();
            FileDescription desc;
            foreach (MD5Hash hash in recoveryFileIDs)
            {
                desc = GetFileDescription(hash);
                desc.IsRecoverable = true;
                fileDescriptions.Add(desc);
            }
            foreach (MD5Hash hash in nonRecoveryFileIDs)
            {
                desc = GetFileDescription(hash);
                desc.IsRecoverable = false;
                fileDescriptions.Add(desc);
            }

            // Sorted by file name for display; slice numbering does not depend on this order
            // because InitNumSlices walks recoveryFileIDs.
            fileDescriptions.Sort(new FileDescription.SortFilename());
            UpdatedStatus();
        }
        /// <summary>
        /// Gives each recoverable file a contiguous range of global slice numbers in main-packet
        /// order; non-recoverable files are not numbered.
        /// </summary>
        private void InitNumSlices()
        {
            numSlicesTotal = 0;
            numSlicesFound = 0;
            foreach (MD5Hash hash in recoveryFileIDs)
            {
                FileDescription fileDesc = GetFileDescription(hash);
                // Rounds up, e.g. a 1000-byte file with sliceSize 384 gives (1000 + 383) / 384 = 3
                // slices.
                fileDesc.NumSlices = (int)((fileDesc.FileLength + sliceSize - 1) / sliceSize);
                fileDesc.SliceStartNumber = numSlicesTotal;
                numSlicesTotal += fileDesc.NumSlices;
            }
        }
        /// <summary>
        /// Builds three parallel arrays (CRC, MD5 and global slice number of each slice) over
        /// recoverable files whose IFSC packet is known; files without one get no entries until
        /// CheckNewIFSC rebuilds.
        /// </summary>
        private void InitFileScanner()
        {
            List<uint> checksumList = new List<uint>();
            List<MD5Hash> md5List = new List<MD5Hash>();
            List<int> nums = new List<int>();

            Par2PktIFSC ifsc;
            int j;
            foreach (FileDescription fileDesc in fileDescriptions)
            {
                if (fileDesc.IsRecoverable)
                {
                    ifsc = fileIDToIFSCPkt[fileDesc.FileID];
                    if (ifsc != null)
                    {
                        checksumList.AddRange(ifsc.SliceCRC);
                        md5List.AddRange(ifsc.SliceMD5);
                        // E.g. a file whose SliceStartNumber is 3 with two CRC entries adds slice
                        // numbers 3 and 4.
                        for (j = 0; j < ifsc.SliceCRC.Length; j++)
                            nums.Add(fileDesc.SliceStartNumber + j);
                    }
                }
            }
            uint[] slices = checksumList.ToArray();
            MD5Hash[] md5Slices = md5List.ToArray();
            int[] sliceNums = nums.ToArray();
            fileScanner = new FileScanner(slices, md5Slices, sliceNums, sliceSize);
            // Creating the set here is what starts the queuing of later IFSC packets for
            // CheckNewIFSC.
            newIFSCPackets = new Set<Par2Packet>();
        }

        private Map<MD5Hash, FileDescription> fileIDToDescription = new Map<MD5Hash, FileDescription>();
        private Map<MD5Hash, Par2PktIFSC> fileIDToIFSCPkt = new Map<MD5Hash, Par2PktIFSC>();
        /// <summary>
        /// Keyed by exponent; each value remembers which par2 file and byte range hold the slice
        /// data.
        /// </summary>
        private Map<int, RecoverySlice> exponentToRecoverySlice = new Map<int, RecoverySlice>();
        /// <summary>
        /// Keyed by lower-cased path; the lookup yields null for an unknown key, which GetLocalFile
        /// relies on.
        /// </summary>
        private Map<string, LocalFile> localFiles = new Map<string, LocalFile>();
        /// <summary>
        /// Lower-cased paths of every par2 or data file contributing to the set, with the version
        /// snapshot used to detect later changes.
        /// </summary>
        private Map<string, FileVersion> usedFiles = new Map<string, FileVersion>();

        public ProgressStatus Progress = new ProgressStatus();
		private StatusChangedDlg statusChangedHandler;
        private string initialParFile;
        private string folder;
        private MD5Hash recoverySetID;
        /// <summary>
        /// Volatile because Stop may set it from another thread while scan loops poll it.
        /// </summary>
        private volatile bool cancel;
        private string parBasename;
        private MD5Hash[] recoveryFileIDs;
        private MD5Hash[] nonRecoveryFileIDs;
        private int sliceSize;
        private FileScanner fileScanner;
        private List<FileDescription> fileDescriptions;
        private bool initDescriptions;
        /// <summary>
        /// Null until InitFileScanner runs; holds IFSC packets read since the scanner was last
        /// built.
        /// </summary>
        private Set<Par2Packet> newIFSCPackets;
        private int numSlicesTotal;
        /// <summary>
        /// Counts only slices of recoverable files, adjusted by differences in UpdateFileStatus.
        /// </summary>
        private int numSlicesFound;
        private int numSlicesRecovery;
        private ReedSolomon repair;


        /// <summary>
        /// Substring match, e.g. basename "show" accepts any par2 file whose name contains "show",
        /// ignoring case.
        /// </summary>
        private bool CouldFileBelongToThisParSet(string file)
        {
            return Par2Util.IsPar2File(file) &&
                   FileNameUtil.GetFilenameWithoutFolder(file).ToLower().IndexOf(parBasename.ToLower()) != -1;
        }

        /// <summary>
        /// Par2 files of the set are read for packets and then only quick-tested for data; each
        /// file is data-tested at most once until its CheckedData flag is cleared.
        /// </summary>
        private void FileCheck(string file, ScanMode scanMode, bool alwaysCheckPar)
        {
            if (CouldFileBelongToThisParSet(file) || (alwaysCheckPar && Par2Util.IsPar2File(file)))
            {
                ProcessPar2File(file);
                scanMode = ScanMode.Quick;
            }

            LocalFile lf = GetLocalFile(file);
            if (lf.CheckedData) return;
            try
            {
                // Once every slice is found, slice scanning is no longer worth it, so Full and
                // Auto drop to Quick; AutoSkip keeps its name-based filter.
                if (numSlicesFound >= numSlicesTotal && scanMode != ScanMode.AutoSkip)
                    scanMode = ScanMode.Quick;
                if (scanMode == ScanMode.Auto)
                {
                    scanMode = ScanMode.Quick;
                    if (ExistsFileWithSimilarName(FileNameUtil.GetFilenameWithoutFolder(file)))
                        scanMode = ScanMode.Full;
                }
                else if (scanMode == ScanMode.AutoSkip)
                {
                    // Files with unrelated names are skipped entirely, without computing any hash.
                    if (ExistsFileWithSimilarName(FileNameUtil.GetFilenameWithoutFolder(file)))
                        scanMode = ScanMode.Full;
                    else
                        return;
                }

                _FileTest(lf, file, (scanMode == ScanMode.Full));
            }
            finally
            {
                // Set in finally so a file that throws during testing is not retried on every
                // scan.
                lf.CheckedData = true;
            }
        }

        private void _FileCheckFull(string file)
        {
            LocalFile lf = GetLocalFile(file);
        }
        /// <summary>
        /// Keys are lower-cased so paths differing only in case share one entry.
        /// </summary>
        private LocalFile GetLocalFile(string file)
        {
            string key = file.ToLower();
            LocalFile lf = localFiles[key];
            if (lf == null) localFiles[key] = lf = new LocalFile(file);
            return lf;
        }
        /// <summary>
        /// Returns true when the file contributed a whole file or at least one slice, after
        /// registering it in usedFiles.
        /// </summary>
        private bool _FileTest(LocalFile lf, string file, bool fullscan)
        {
            if (!File.Exists(file))
                return false;

            long fileSize = new FileInfo(file).Length;
            MD5Hash hash16k = lf.Hash16k;
            // The 16k hash is cached on the LocalFile so repeated tests read it from FileDatabase
            // only once.
            if (hash16k == null)
                hash16k = lf.Hash16k = FileDatabase.Instance.GetMD5Hash16k(file);

            // The full MD5 is computed only when size and 16k hash already match a description.
            if (ExistsFileWith16kHashAndSize(hash16k, fileSize))
            {
                MD5Hash hash = FileDatabase.Instance.GetMD5Hash(file, null);
                FileDescription fileDesc = FindFileDescriptionByHashAndSize(hash16k, hash, fileSize, file);
                if (fileDesc != null)
                {
                    fileDesc.AddFoundFile(file);
                    UpdateFileStatus(fileDesc);

                    usedFiles.Add(file.ToLower(), new FileVersion(file));
                    return true;
                }
            }
            // A matching 16k hash with a different size suggests a damaged copy of a described
            // file, so slice scanning is forced.
            if (ExistsFileWith16kHash(hash16k))
                fullscan = true;

            if (fullscan)
            {
                // Slices are attributed to descriptions by their global slice number, so one file
                // can supply slices for several descriptions.
                List<FileScanner.Result> slices = fileScanner.Search(file);

                if (slices.Count > 0)
                {
                    foreach (FileDescription fileDesc in fileDescriptions)
                    {
                        bool foundAny = false;
                        if (slices.Count > 0)
                        {
                            foreach (FileScanner.Result res in slices)
                            {
                                if (fileDesc.ContainsSliceNum(res.SliceNum))
                                {
                                    fileDesc.AddFoundSlice(res.SliceNum, file, res.FileOffset, fileSize);
                                    foundAny = true;
                                }
                            }

                        }
                        if (foundAny)
                            UpdateFileStatus(fileDesc);
                    }
                    usedFiles.Add(file.ToLower(), new FileVersion(file));
                    return true;
                }
            }
            return false;
        }
        private bool ExistsFileWith16kHash(MD5Hash hash)
        {
            foreach (FileDescription fd in fileIDToDescription.Values)
                if (fd.FileHash16K == hash)
                    return true;
            return false;
        }

        private bool ExistsFileWithHash(MD5Hash hash)
        {
            foreach (FileDescription fd in fileIDToDescription.Values)
                if (fd.FileHash == hash)
                    return true;
            return false;
        }

        /// <summary>
        /// True if the name contains a described file name, or its name without extension contains
        /// a described base name and the extensions match, all ignoring case; e.g. "a.bin.001"
        /// contains "a.bin".
        /// </summary>
        private bool ExistsFileWithSimilarName(string name)
        {
            foreach (FileDescription fd in fileDescriptions)
                if (name.ToLower().IndexOf(fd.FileName.ToLower()) != -1)
                    return true;

            string nameWoExt = FileNameUtil.GetFilenameWithoutExtension(name).ToLower();
            foreach (FileDescription fd in fileDescriptions)
                if (nameWoExt.IndexOf(FileNameUtil.GetFilenameWithoutExtension(fd.FileName.ToLower())) != -1
                    && String.Compare(FileNameUtil.GetExtension(name), FileNameUtil.GetExtension(fd.FileName), true) == 0)
                    return true;

            return false;
        }

        private bool ExistsFileWith16kHashAndSize(MD5Hash hash16k, long size)
        {
            foreach (FileDescription fd in fileDescriptions)
                if (fd.FileLength == size && fd.FileHash16K == hash16k)
                    return true;
            return false;
        }

        /// <summary>
        /// Among descriptions with identical size and hashes, takes the first, but prefers a later
        /// one whose file name equals the file's name exactly.
        /// </summary>
        private FileDescription FindFileDescriptionByHashAndSize(MD5Hash hash16k, MD5Hash hash, long size, string path)
        {
            FileDescription matching = null;
            foreach (FileDescription fd in fileDescriptions)
            {
                if (fd.FileLength == size && fd.FileHash16K == hash16k && fd.FileHash == hash)
                {
                    if (matching == null || fd.FileName == FileNameUtil.GetFilenameWithoutFolder(path))
                        matching = fd;
                }
            }
            return matching;
        }

        /// <summary>
        /// Only the exact, case-sensitive ".tmp" suffix is ignored.
        /// </summary>
        private bool IsIgnoredFile(string file)
        {
            if (file.EndsWith(".tmp"))
                return true;
            return false;
        }

        /// <summary>
        /// Complete when any whole file was found (counting all its slices), Incomplete when only
        /// slices were found, Missing otherwise; Complete becomes Renamed unless a found file sits
        /// at the expected path.
        /// </summary>
        private void UpdateFileStatus(FileDescription desc)
        {
            FileStatus status = FileStatus.Missing;
            int numFoundSlices = 0;
            if (desc.FoundFiles.Count >= 1)
            {
                status = FileStatus.Complete;
                numFoundSlices = desc.NumSlices;

            }
            else if (desc.FoundSlices.Count >= 1)
            {
                status = FileStatus.Incomplete;
                numFoundSlices = desc.FoundSlices.Count;
            }
            if (status == FileStatus.Complete)
            {
                string filePath = Path.Combine(folder, desc.FileName);
                bool isOkay = false;
                foreach (string file in desc.FoundFiles)
                {
                    if (String.Compare(file, filePath, true) == 0)
                    {
                        isOkay = true;
                        break;
                    }
                }
                if (!isOkay)
                    status = FileStatus.Renamed;
            }

            // The difference keeps numSlicesFound correct for both gains and losses, e.g. going
            // from 5 found slices to Complete with 8 adds 3; StatusChanged fires only on an actual
            // change.
            int numDiffSlices = numFoundSlices - desc.NumFoundSlices;
            if (desc.Status != status || desc.NumFoundSlices != numFoundSlices)
            {
                desc.Status = status;
                desc.NumFoundSlices = numFoundSlices;
                if (desc.IsRecoverable)
                    numSlicesFound += numDiffSlices;
                UpdatedStatus();
            }
        }

        /// <summary>
        /// Returns the status after the attempt; statuses other than the three repairable ones are
        /// returned without touching any file.
        /// </summary>
        public override RepairStatus Repair()
        {
            // Picks up files changed since the last scan so the status and slice sources are
            // current.
            CheckUsedFilesChanged();
            RepairStatus status = GetRepairStatus();
            switch (status)
            {
                case RepairStatus.CanRepair:
                case RepairStatus.CanRename:
                case RepairStatus.CanRejoin:
                    // Frees the target names before rebuilding so reconstruction can write to
                    // them.
                    RenameExistingFiles();
                    if (status == RepairStatus.CanRepair ||
                        status == RepairStatus.CanRejoin)
                    {
                        SliceLocator sliceLocator = InitSliceLocator();
                        try
                        {
                            ReedSolomon repairTemp = new ReedSolomon(GaloisMath.G16);
                            // Published under the lock so Stop can interrupt a running repair, and
                            // cleared again in finally.
                            lock (this)
                            {
                                repair = repairTemp;
                            }
                            if (status == RepairStatus.CanRepair)
                                repairTemp.Repair(sliceLocator, numSlicesTotal, sliceSize,
                                        exponentToRecoverySlice, Progress);
                            else if (status == RepairStatus.CanRejoin)
                                repairTemp.Rejoin(sliceLocator, numSlicesTotal, sliceSize, Progress);
                        }
			finally
			{
                            lock (this)
                            {
                                repair = null;
                            }
                        }
                    }
                    // Misnamed copies are moved to their target names before the rescan, so the
                    // rescan sees them at the expected paths.
                    RenameMisnamedFiles();

                    // scan for renamed par2-files
                    ScanFolder();
                    // Leftover files are deleted only when the recomputed status shows nothing
                    // more is needed.
                    status = GetRepairStatus();
                    if (status == RepairStatus.NoRepairNeeded)
                        DeleteIncompleteFiles();

                    return status;
                default:
                    return status;
            }
        }

        /// <summary>
        /// A file at the target name that did not match as Complete is moved to the first free name
        /// with suffix .1, .2 and so on; any failure is rethrown as a RenameFileException.
        /// </summary>
        private void RenameExistingFiles()
        {
            foreach (FileDescription desc in fileDescriptions)
            {
                if (desc.Status == FileStatus.Complete)
                    continue;

                string path = Path.Combine(folder, desc.FileName);
                try
                {
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    string dstFile = null;
                    for (int i = 1; i < 1000; i++)
                    {
                        dstFile = Path.Combine(folder, desc.FileName + "." + i);
                        if (!File.Exists(dstFile))
                        {
                            break;
                        }
                    }
                    RenameFile(path, dstFile);
                }
                catch (Errors.RenameFileException e)
                {
		    throw e;
                }
                catch (Exception e)
                {
                    throw new Errors.RenameFileException(path, e);
                }
            }
        }

        /// <summary>
        /// Moves the first found copy of each Renamed description to its target name and recomputes
        /// its status.
        /// </summary>
        private void RenameMisnamedFiles()
        {
            foreach (FileDescription desc in fileDescriptions)
            {
                if (desc.Status == FileStatus.Renamed)
                {
                    if (desc.FoundFiles.Count < 1)
                        continue;

                    string path = Path.Combine(folder, desc.FileName);
                    RenameFile(desc.FoundFiles[0], path);
                    UpdateFileStatus(desc);
                }
            }
        }

        /// <summary>
        /// Maps every global slice number of recoverable files to a source (a whole found file,
        /// else the first found occurrence of that slice, else missing) and to its place in the
        /// target file.
        /// </summary>
        private SliceLocator InitSliceLocator()
        {
            SliceLocator sliceLocator = new SliceLocator();

            foreach (MD5Hash hash in recoveryFileIDs)
            {
                FileDescription fileDesc = GetFileDescription(hash);
                string srcFile;
                int i;
                SliceLocator.SliceInfo sliceInfo;
                if (fileDesc.FoundFiles.Count > 0)
                {
                    srcFile = fileDesc.FoundFiles[0];

                    for (i = 0; i < fileDesc.NumSlices; i++)
                    {
                        sliceInfo = sliceLocator.GetSlice(i + fileDesc.SliceStartNumber);
                        sliceInfo.Missing = false;
                        sliceInfo.SrcPath = srcFile;
                        sliceInfo.SrcOffset = (long)i * sliceSize;
                        // The last slice is shortened, e.g. FileLength 1000, sliceSize 384, slice
                        // 2: offset 768, length min(1152, 1000) − 768 = 232.
                        sliceInfo.SrcLength = Math.Min(sliceInfo.SrcOffset + sliceSize, fileDesc.FileLength)
                                - sliceInfo.SrcOffset;
                    }
                }
                else if (fileDesc.FoundSlices.Count > 0)
                {
                    for (i = 0; i < fileDesc.NumSlices; i++)
                    {
                        int n = i + fileDesc.SliceStartNumber;
                        sliceInfo = sliceLocator.GetSlice(n);
                        List<FileDescription.Slice> slices = fileDesc.FoundSlices[n];
                        if (slices != null && slices.Count >= 1)
                        {
                            FileDescription.Slice slice = slices[0];
                            sliceInfo.Missing = false;
                            sliceInfo.SrcPath = slice.File;
                            sliceInfo.SrcOffset = slice.FileOffset;
                            sliceInfo.SrcLength = Math.Min(sliceInfo.SrcOffset + sliceSize, slice.FileLength)
                                    - sliceInfo.SrcOffset;
                        }
                        else
                        {
                            sliceInfo.Missing = true;
                        }

                    }

                }
                else
                {
                    for (i = 0; i < fileDesc.NumSlices; i++)
                    {
                        sliceInfo = sliceLocator.GetSlice(i + fileDesc.SliceStartNumber);
                        sliceInfo.Missing = true;
                    }
                }

                // Destinations are always the target paths in the folder, whatever the source.
                string dstPath = Path.Combine(folder, fileDesc.FileName);
                for (i = 0; i < fileDesc.NumSlices; i++)
                {
                    sliceInfo = sliceLocator.GetSlice(i + fileDesc.SliceStartNumber);
                    sliceInfo.DstPath = dstPath;
                    sliceInfo.DstOffset = (long)i * sliceSize;
                    sliceInfo.DstLength = Math.Min(sliceInfo.DstOffset + sliceSize, fileDesc.FileLength)
                            - sliceInfo.DstOffset;
                }
            }

            return sliceLocator;
        }

        /// <summary>
        /// Renames on disk first, then updates all internal references to the old path.
        /// </summary>
        private void RenameFile(string srcFile, string dstFile)
        {
            Par2Util.RenameFile(srcFile, dstFile);
            RenameFileInternally(srcFile, dstFile);
        }

        /// <summary>
        /// Path comparisons for recovery slices ignore case, matching the lower-cased keys of
        /// usedFiles and localFiles.
        /// </summary>
        private void RenameFileInternally(string srcFile, string dstFile)
        {
            foreach (FileDescription desc in fileDescriptions)
                desc.RenameFile(srcFile, dstFile);
            foreach (RecoverySlice slice in new List<RecoverySlice>(exponentToRecoverySlice.Values))
            {
                if (String.Compare(slice.Par2File, srcFile, true) == 0)
                    slice.Par2File = dstFile;
            }

            string srcKey = srcFile.ToLower();
            string dstKey = dstFile.ToLower();
            // A fresh FileVersion is taken for the new path, so the rename itself is not later
            // seen as a change.
            FileVersion version = usedFiles[srcKey];
            if (version != null)
            {
                usedFiles.Remove(srcKey);
                usedFiles[dstKey] = new FileVersion(dstFile);
            }
            LocalFile lf = localFiles[srcKey];
            if (lf != null)
            {
                lf.Path = dstFile;
                localFiles.Remove(srcKey);
                localFiles[dstKey] = lf;
            }
        }

        /// <summary>
        /// Deletes files that only served as sources for complete descriptions (extra whole copies
        /// and files slices were taken from), sparing every target path.
        /// </summary>
        private void DeleteIncompleteFiles()
        {
            Set<string> completeFiles = new Set<string>();
            Set<string> tempFiles = new Set<string>();
            foreach (FileDescription desc in fileDescriptions)
            {
                completeFiles.Add(desc.FilePath.ToLower());
                if (desc.Status == FileStatus.Complete)
                {
                    // With a single found file that file is the result itself, so only duplicates
                    // are collected.
                    if (desc.FoundFiles.Count > 1)
                    {
                        foreach (string file in desc.FoundFiles)
                            tempFiles.Add(file.ToLower());
                    }
                    foreach (List<FileDescription.Slice> slices in desc.FoundSlices.Values)
                    {
                        foreach (FileDescription.Slice slice in slices)
                            tempFiles.Add(slice.File.ToLower());
                    }
                }
            }
            bool isChanged = false;
            // Case-insensitive against target paths because both sets hold lower-cased paths.
            foreach (string file in tempFiles)
            {
                if (completeFiles.Contains(file)) continue;
                try
                {
                    isChanged = true;
                    File.Delete(file);
                    FileUtil.CheckEmptyFolder(file);
                }
                catch (Exception) { }
            }
            // Lets the deleted files be dropped from descriptions and used files.
            if (isChanged)
                CheckUsedFilesChanged();
        }

        /// <summary>
        /// Slices neither found nor covered by recovery slices, clamped at zero; e.g. 100 total, 90
        /// found, 4 recovery gives 6.
        /// </summary>
        public int GetNumMissingSlices()
        {
            int num = numSlicesTotal - numSlicesFound - numSlicesRecovery;
            num = Math.Max(0, num);
            return num;
        }

        /// <summary>
        /// Checked in order: missing info, too few slices, any slice missing (repair), then
        /// recoverable files not Complete (rejoin), then renames.
        /// </summary>
        public RepairStatus GetRepairStatus()
        {
            if (fileDescriptions == null || sliceSize == 0 || numSlicesTotal == 0)
                return RepairStatus.NeedMoreInfo;

            if (GetNumMissingSlices() > 0)
                return RepairStatus.NeedMorePars;
            // Reached only when recovery slices cover every missing slice.
            if (numSlicesFound < numSlicesTotal)
                return RepairStatus.CanRepair;

            bool hasRenamed = false;
            bool hasIncomplete = false;
            foreach (FileDescription desc in fileDescriptions)
            {
                if (desc.IsRecoverable)
                {
                    if (desc.Status == FileStatus.Renamed)
                        hasRenamed = true;
                    else if (desc.Status != FileStatus.Complete)
                        hasIncomplete = true;
                }
                else
                {
                    if (desc.Status == FileStatus.Renamed)
                        hasRenamed = true;
                }
            }
            // All slices are found, but some recoverable file is not present whole, so it must be
            // rejoined from slices.
            if (hasIncomplete)
                return RepairStatus.CanRejoin;
            if (hasRenamed)
                return RepairStatus.CanRename;

            return RepairStatus.NoRepairNeeded;
        }

        /// <summary>
        /// Subclasses may return false to refuse the recovery set, which cancels processing.
        /// </summary>
        protected virtual bool ConfirmProcessRecoverySet(MD5Hash recoverySetID)
        {
            return true;
        }

        /// <summary>
        /// Shares the lock with Repair so a running ReedSolomon instance cannot be swapped out
        /// between the check and Stop.
        /// </summary>
        public override void Stop()
        {
            lock (this)
            {
                if (!cancel)
                {
                    cancel = true;
                    if (repair != null)
                        repair.Stop();
                }
            }
        }

        /// <summary>
        /// Recomputes the status, notifies subscribers, and sets Progress.Percent from the share of
        /// the described bytes that are not still needed.
        /// </summary>
        private void UpdatedStatus()
        {
            RepairStatus status = GetRepairStatus();

            long neededRepairBytes = 0;
            if (status == RepairStatus.NeedMorePars)
                neededRepairBytes = GetNumMissingSlices() * (long)sliceSize;
            // Counts held recovery slices, e.g. 4 slices of 384 000 bytes give 1 536 000.
            long foundRecoveryBytes = sliceSize * (long)exponentToRecoverySlice.Count;

            if (statusChangedHandler != null)
                statusChangedHandler(status, neededRepairBytes, fileDescriptions, foundRecoveryBytes);

            long totalLength = 0;
            if (fileDescriptions != null)
            {
                foreach (FileDescription fd in fileDescriptions)
                    totalLength += fd.FileLength;
            }
            // E.g. 10 000 000 bytes in total with 2 000 000 needed gives 80 percent.
            if (totalLength > 0)
                Progress.Percent = (int)(((totalLength - neededRepairBytes) * 100) / totalLength);
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the internal map.
        /// </summary>
        public override List<string> GetUsedFiles()
        {
            return new List<string>(usedFiles.Keys);
        }
    }
}
