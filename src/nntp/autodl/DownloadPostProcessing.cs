/*
 * Turns the finished files of a download into the final output folder. It groups the files into
 * RAR sets, checks that every listed file exists, and extracts each set. Extraction uses the
 * platform unrar library, with command-line unrar as a fallback, or joins numbered split files.
 * Non-archive files, and the parts of any set that failed to extract, are moved into the folder.
 * If the task asks for it, the source, repair and temporary files are then deleted. Finally the
 * task's info and preview file are recorded. Run returns false on a missing file, a failed move or
 * any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NntpApp.par;
using NntpApp.util;
using NntpApp.nntp.rar;
using NntpApp.nntp.rar.cmdline;
using NntpApp.nntp.video;
using NntpApp.nntp.audio;

namespace NntpApp.nntp.autodl
{
	public class DownloadPostProcessing
	{
		DownloadTask task;
        List<FileDescription> fileDescriptions;
        string outFolder;

        /// <summary>
        /// Running totals for the extraction progress handler. They persist across all archives
        /// extracted by one instance, so progress is measured against the whole task size.
        /// </summary>
        long totalExtracted;
        long lastExtracted;
        
        public DownloadPostProcessing( DownloadTask task, List<FileDescription> fileDescriptions, string outFolder )
        {
            this.task = task;
            this.fileDescriptions = fileDescriptions;
            this.outFolder = outFolder;
        }

        public bool Run()
        {
            try
            {
                // Cleared first so that FindPreviewAndInfoFile, which only fills empty slots for
                // the info file, starts fresh.
                task.NfoFile = null;
                task.PreviewFile = null;

                FileUtil.CreateFolder( outFolder );

                List<Archive> archives;
                List<string> otherFiles;
                FindArchives( out archives, out otherFiles );

                if ( ! CheckAllFilesExist() )
                    return false;

                // Shared by all archives in this run, so each archive gets a distinct subfolder
                // when there are several.
                Set<string> folderNames = new Set<string>();
                foreach ( Archive archive in archives ) 
                {
                    bool single = archives.Count == 1;
                    bool success = ExtractArchive( archive, single, folderNames );
                    if ( ! success )
                        otherFiles.AddRange( archive.Files ); // move rar files from archive
                }

                if ( ! MoveFiles( otherFiles, outFolder ) )
                    return false;

                if ( task.DeleteWhenFinished )
                {
                    foreach ( Archive archive in archives )
                        DeleteFiles( archive.Files );

                    DeleteFiles( otherFiles );

                    // The repair files the task used are deleted along with the download.
                    DeleteFiles( task.ParRepair.GetUsedFiles() );

                    task.DeleteTempFiles();
                }

                FindPreviewAndInfoFile( outFolder );

                return true;
            }
            catch ( Exception )
            {
                return false;
            }
        }


        private void FindArchives( out List<Archive> archives, out List< string > otherFiles )
        {
            archives = new List<Archive>();
            otherFiles = new List<string>();

            foreach ( FileDescription desc in fileDescriptions )
            {
                // Files without RAR part info go straight to otherFiles. Files with part info join
                // the first archive whose RarPart matches, or start a new one.
                UnRarUtil.RarPart partinfo = UnRarUtil.GetPartInfo( desc.FileName );
                if ( partinfo == null )
                {
                    otherFiles.Add( desc.FilePath );
                }
                else
                {
                    Archive archive = null;
                    foreach ( Archive check in archives )
                    {
                        if ( check.RarPart.Matches( partinfo, true ) )
                        {
                            archive = check;
                            break;
                        }
                    }
                    if ( archive == null )
                    {
                        archive = new Archive();
                        archive.RarPart = partinfo;
                        archives.Add( archive ); // new archive
                    }
                    archive.Files.Add( desc.FilePath );

                    // Only part 0 sets FirstFile. A set that lacks it keeps FirstFile null, and
                    // ExtractArchive then returns false for it.
                    if ( partinfo.Part == 0 )
                        archive.FirstFile = desc.FilePath;
                }
            }
        }

        private bool ExtractArchive( Archive archive, bool singleArchive, Set<string> folderNames )
        {    
            try
            {
                if ( ! AppConfig.Instance.GetAutoDLUnrar() )
                    return false;
                if ( archive.FirstFile == null )
                    return false;

                // normal RAR archive
                if ( ! UnRarUtil.FileHasRarHeader( archive.FirstFile ) )
                {
                    //  rar.os/rar.of/rar.oc archives
                    if ( archive.RarPart.NameStyle == UnRarUtil.NameStyle.Style001 )
                        return JoinFiles( archive );

                    return false;
                }

                if ( PlatformSpecific.Instance.GetUnrarImplementation() == null )
                {
                    // use command line unrar
                    try 
                    {
                        UnRarExtractFiles unrar = new UnRarExtractFiles();
                        unrar.RarFile = archive.FirstFile;
                        unrar.TargetFolder = outFolder;
                        // The first password the server suggests, or null when there is none.
                        unrar.Password = AskServerForPasswordSuggestion( archive );

                        return unrar.Run();
                    }
                    catch ( Exception e )
                    {
                        AppLog.Log( e );
                        return false;
                    }
                }
                else
                { 
                    // extract with own library implementation
                    List<ArchiveFile> archiveFiles = GetArchiveContent( archive );
                    if ( archiveFiles == null || archiveFiles.Count == 0 )
                        return false;

                    // Flattening happens before the per-archive folder is added, so only the
                    // archive's own shared prefix is stripped.
                    FlattenArchiveFolders( archiveFiles );

                    if ( ! singleArchive )
                    {
                        string folder = SecurityUtil.CheckFilename( archive.RarPart.BaseName, true );
                        // Example: two archives that both have base name "movie" get the folders
                        // "movie" and "movie (2)". The name is cut to 30 characters before any
                        // suffix is added. If every number from 2 to 99 is taken, the name stays
                        // unchanged.
                        folder = StringUtil.Left( folder, 30 );
                        
                        if ( ! folderNames.Add( folder ) ) // folder already exists (this download task)
                        {
                            for ( int i=2; i<100; i++ )
                            {
                                string folder2 = folder + " (" + i + ")";
                                if ( folderNames.Add( folder2 ) ) // new
                                {
                                    folder = folder2;
                                    break;
                                }
                            }
                        }

                        AddArchiveFolder( archiveFiles, folder );
                    }

                    if ( IsArchiveBomb( archive, archiveFiles ) )
                        return false;

                    Map<string,string> origNameToDstPath = new Map<string,string>();
                    // Example: outFolder "out", SubFolder "movie/cd1" and FileName "a.avi" map to
                    // out\movie\cd1\a.avi. Forward slashes are turned into backslashes first.
                    foreach ( ArchiveFile archiveFile in archiveFiles ) 
                        origNameToDstPath[ archiveFile.OriginalName ] = 
                            Path.Combine( 
                                Path.Combine( outFolder, 
                                    archiveFile.SubFolder.Replace("/","\\") ), 
                                    archiveFile.FileName );

                    // A run without exceptions is still checked file by file. A failed run falls
                    // through to the command-line tool when the platform supports RAR.
                    if ( UnRarArchive( archive, origNameToDstPath ) )
                        return CheckUnrarSuccess( archive, archiveFiles, origNameToDstPath );

                    // fall back to command line unrar
                    if ( PlatformSpecific.Instance.IsRarSupport )
                    {
                        try 
                        {
                            UnRarExtractFiles unrar = new UnRarExtractFiles();
                            unrar.RarFile = archive.FirstFile;
                            unrar.TargetFolder = outFolder;
                            unrar.Password = AskServerForPasswordSuggestion( archive );
                            return unrar.Run();
                        }
                        catch ( Exception e )
                        {
                            AppLog.Log( e );
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch ( Exception e )
            {
                AppLog.Log( e );
                return false;
            }
        }

        private string AskServerForPasswordSuggestion( Archive archive )
        {
            try
            {
                UnRarPassword up = new UnRarPassword( archive.FirstFile, false );
                string[] suggest = up.GetServerPassword();
                if ( suggest == null || suggest.Length == 0 )
                    return null;
                // Only the first suggestion is used. Any error is logged and treated as having no
                // password.
                return suggest[0];
            }
            catch ( Exception e )
            {
                AppLog.Log( e );
                return null;
            }
        }
        
        private List<ArchiveFile> GetArchiveContent( Archive archive )
        {
            try
            {
                List<ArchiveFile> result = new List<ArchiveFile>();

                Unrar unrar = PlatformSpecific.Instance.GetUnrarImplementation();
                UnRarPassword unrarPassword = new UnRarPassword( archive.FirstFile, false );
                unrarPassword.AddHandler( unrar );
                try 
                {
                    // List mode only reads headers. Skip moves to the next entry, and directory
                    // entries are left out of the result.
                    unrar.Open( archive.FirstFile, Unrar.OpenMode.List );

                    while ( unrar.ReadHeader() )
                    {
                        RARFileInfo fi = unrar.CurrentFile;
                        if ( ! fi.IsDirectory )
                        {
                            ArchiveFile archiveFile = new ArchiveFile();
                            archiveFile.OriginalName = fi.FileName;
                            archiveFile.Size = fi.UnpackedSize;
                            archiveFile.CRC = fi.FileCRC;
                            SplitToFolderAndName( archiveFile.OriginalName, out archiveFile.SubFolder, out archiveFile.FileName );
                            result.Add( archiveFile );
                        }
                        unrar.Skip();
                    }
                }
                finally
                {
                    // Errors from Close and Dispose are ignored, so they cannot replace the real
                    // outcome or an exception that is already in flight.
                    try { unrar.Close(); } catch ( Exception ) { };
                    try { unrar.Dispose(); } catch ( Exception ) { };
                }
                return result;
            }
            catch ( Exception e )
            {
                AppLog.Log( "Download Wizard", e );
                // Null tells ExtractArchive that the contents could not be read, which counts as
                // extraction failure.
                return null;
            }
        }

        private bool UnRarArchive( Archive archive, Map<string,string> origNameToDstPath )
        {
            try
            {
                Unrar unrar = PlatformSpecific.Instance.GetUnrarImplementation();
                UnRarPassword unrarPassword = new UnRarPassword( archive.FirstFile, false );
                unrarPassword.AddHandler( unrar );
                try 
                {
                    // Subscribed before Open so that progress from the first entry is reported.
                    unrar.ExtractionProgress += unrar_ExtractionProgress;

                    unrar.Open( archive.FirstFile, Unrar.OpenMode.Extract );

                    while ( unrar.ReadHeader() )
                    {
                        RARFileInfo fi = unrar.CurrentFile;
                        if ( fi.IsDirectory )
                        {
                            unrar.Skip();
                        }
                        else
                        {
                            // Every name was added to the map from the listing pass, so the same
                            // headers are expected here.
                            string dst = origNameToDstPath[ fi.FileName ];
                            if ( dst == null )
                                return false;
                            string dir = FileNameUtil.GetFolder( dst );
                            if ( ! Directory.Exists( dir ) )
                                FileUtil.CreateFolder( dir );

                            unrar.Extract( dst );
                        }
                    }
                }
                finally
                {
                    try { unrar.Close(); } catch ( Exception ) { };
                    try { unrar.Dispose(); } catch ( Exception ) { };
                }
                // True only means no exception occurred. CheckUnrarSuccess then verifies the
                // results on disk.
                return true;
            }
            catch ( Exception e )
            {
                AppLog.Log( "UnRar", e );
                return false;
            }
        }

        private bool CheckUnrarSuccess( Archive archive, List<ArchiveFile> archiveFiles, Map<string,string> origNameToDstPath )
        {
            try
            {
                foreach ( ArchiveFile archiveFile in archiveFiles )
                {
                    string dst = origNameToDstPath[ archiveFile.OriginalName ];
                    if ( dst == null )
                        return false;
                    if ( ! File.Exists( dst ) )
                        return false;

                    FileInfo fi = new FileInfo( dst );
                    // Success requires that each file exists and that its length on disk equals
                    // the unpacked size from the header.
                    if ( fi.Length != archiveFile.Size )
                        return false;
                }

                return true;
            }
            catch ( Exception )
            {
                return false;
            }
        }


        private static void SplitToFolderAndName( string rarname, out string folder, out string name )
        {
            // the path divider is usually / but sometimes \
            char divider = '/';
            // Backslash is used as the separator only when the name contains no forward slash at
            // all.
            if ( rarname.IndexOf('/') == -1 && rarname.IndexOf('\\') != -1 ) // no / but \ 
                divider = '\\';
            
            // Example: "Movie/Sub/a.avi" gives folder "Movie\Sub\" and name "a.avi". Empty
            // segments are skipped, so "a//b/x" gives "a\b\".
            int index = rarname.LastIndexOf( divider );
            if ( index == -1 )
            {
                folder = string.Empty;
                name = SecurityUtil.CheckFilename( rarname, true ); ;
            }
            else
            {
                name = SecurityUtil.CheckFilename( rarname.Substring( index + 1 ), true );
                if ( StringUtil.IsEmpty( name ) )
                    name = "file";

                folder = string.Empty;
                foreach ( string s in rarname.Substring(0,index).Split( new char[] { divider } ) )
                {
                    string s2 = s;
                    if ( StringUtil.IsEmpty( s2 ) )
                        continue;

                    s2 = SecurityUtil.CheckFilename( s2, true ); 
                    // A segment that is empty after cleaning, or that starts with a dot, gets a
                    // "_" prefix, so ".cfg" becomes "_.cfg".
                    if ( StringUtil.IsEmpty( s2 ) || s2.StartsWith( "." ) )
                        s2 = "_" + s2;

                    folder += s2 + "\\";
                }
            }
        }

        private void AddArchiveFolder( List<ArchiveFile> archiveFiles, string folder )
        {
            foreach ( ArchiveFile archiveFile in archiveFiles )
                archiveFile.SubFolder = Path.Combine( folder, archiveFile.SubFolder );
        }

        private void FlattenArchiveFolders( List<ArchiveFile> archiveFiles )
        {
            // do not break file structures of movies or blury DiscSets
            foreach ( ArchiveFile archiveFile in archiveFiles )
            {
                string subFolder = archiveFile.SubFolder.ToLower();
                if ( subFolder.IndexOf( "audio_ts" ) != -1 ||
                     subFolder.IndexOf( "video_ts" ) != -1 )
                     return;
            }

            // Builds the longest run of leading folders shared by every file. Each file's path
            // cuts commonPath down to the length of the prefix they share.
            string[] commonPath = null;
            foreach ( ArchiveFile archiveFile in archiveFiles )
            {
                string[] path = SplitPath( archiveFile.SubFolder );
                if ( commonPath == null )
                {
                    commonPath = path;
                }
                else // intersect
                {
                    int index = 0;
                    for ( int i=0; i<Math.Min(path.Length,commonPath.Length); i++ )
                        if ( path[i] == commonPath[i] )
                            index++;
                        else
                            break;
                    if ( index < commonPath.Length )
                    {
                        commonPath = new string[index];
                        for ( int i=0; i<index; i++ )
                            commonPath[i] = path[i];
                    }
                }
            }

            if ( commonPath == null || commonPath.Length == 0 )
                return;

            // remove common folders
            foreach ( ArchiveFile archiveFile in archiveFiles )
            {
                string[] path = SplitPath( archiveFile.SubFolder );
                string s = string.Empty;
                // Example: "Movie\CD1" and "Movie\CD2" share ["Movie"] and become "CD1" and "CD2".
                // A single file in "Movie" ends up with an empty subfolder.
                for ( int i=commonPath.Length; i<path.Length; i++ )
                {
                    if ( s.Length == 0 )
                        s = path[i];
                    else
                        s = Path.Combine( s, path[i] );
                }
                archiveFile.SubFolder = s;
            }
        }

        private string[] SplitPath( string path )
        {
            List<string> names = new List<string>();
            if ( StringUtil.IsNotEmpty( path ) )
            {
                // Both kinds of separator are accepted, and empty pieces are dropped, so "a\\b/"
                // gives ["a","b"].
                foreach ( string s in path.Split( new char[] { '\\', '/' } ) )
                {
                    if ( StringUtil.IsNotEmpty( s ) )
                        names.Add( s );
                }
            }
            return names.ToArray();
        }

        private bool IsArchiveBomb( Archive archive, List<ArchiveFile> archiveFiles )
        {
            long packedSize = 0;
            foreach ( string file in archive.Files )
                packedSize += new System.IO.FileInfo( file ).Length; // total compressed size of rar files
            
            long unpackedSize = 0;
            foreach ( ArchiveFile archiveFile in archiveFiles )
                unpackedSize += archiveFile.Size; // total size of rar uncompressed files
            
            // Small archives are never flagged. Example: 3072 MB unpacked from 100 MB packed
            // exceeds 20 × 100 MB, so it is flagged. With 200 MB packed (4000 MB allowed) it is
            // not.
            if ( unpackedSize < 1000L * 1024L * 1024L ) // < 1GB
                return false;

            if ( unpackedSize < packedSize * 20 ) // compression factor < 20
                return false;

            return true;
        }

        private bool CheckAllFilesExist()
        {
            try
            {
                // All listed files must exist before anything is extracted or moved.
                foreach ( FileDescription desc in fileDescriptions )
                    if ( ! File.Exists( desc.FilePath ) )
                        return false;
                return true;
            }
            catch ( Exception ) 
            {            
                return false;
            }
        }

        private bool JoinFiles( Archive archive )
        {
            // rar.os/rar.of/rar.oc style
            try
            {
                int maxNum = 0; // highest file number 
                Map<int,string> files = new Map<int,string>();
                foreach ( string file in archive.Files )
                {
                    // The last three characters are read as the part number, so "x.001" gives 1.
                    // The first file that does not give a positive number ends the scan.
                    int num = StringUtil.ToInt( file.Substring( file.Length-3, 3 ), 0 );
                    if ( num <= 0 ) // eg. rar.oc
                        break;
                    if ( files.ContainsKey( num ) )
                        return false; // eg. rar.os1 and rar.os01 found
                    files[num] = file;
                    maxNum = Math.Max( maxNum, num );
                }
                if ( maxNum == 0 )
                    return false;   

                // Parts must run from 1 to the highest number without gaps. Duplicate numbers are
                // rejected earlier.
                for ( int i=1; i<=maxNum; i++ ) // check all files exist
                    if ( ! files.ContainsKey( i ) )
                        return false; // missing file

                string outFile = Path.Combine( outFolder, SecurityUtil.CheckFilename( archive.RarPart.BaseName, true ) );
                // The output is named after the set's base name, and an existing file with that
                // name is replaced.
                Stream streamOut = File.Create( outFile ); // overwrite
                try
                {
                    byte[] buf = new byte[ 1024*1024 ]; // 1MB

                    // Parts are appended in numeric order, so the output is their byte-for-byte
                    // concatenation.
                    for ( int i=1; i<=maxNum; i++ )
                    {
                        string file = files[ i ];
                        CopyFile( file, streamOut, buf );
                    }
                }
                finally
                {
                    streamOut.Close();
                }

                return true;
            }
            catch ( Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the whole input stream in buffer-sized chunks. The buffer is reused across parts.
        /// </summary>
        private void CopyFile( string file, Stream streamOut, byte[] buf )
        {
            Stream streamIn = File.OpenRead( file );
            try
            {
                while ( true )
                {
                    int read = streamIn.Read( buf, 0, buf.Length );
                    if ( read <= 0 )
                        break;
                    streamOut.Write( buf, 0, read );
                }
            }
            finally
            {
                streamIn.Close();
            }
        }


        private bool MoveFiles( List<string> files, string dstFolder )
        {
            // Stops at the first file that fails, leaving the files after it in place.
            foreach ( string file in files )
                if ( ! MoveFile( file, dstFolder ) )
                    return false;
            return true;
        }

        private bool MoveFile( string srcFile, string dstFolder )
        {
        	try
            {
	            // overwrite existing file
                long size = new FileInfo( srcFile ).Length;
                string filename = Path.GetFileName( srcFile );
                string dstPath = Path.Combine( dstFolder, filename );

                // remove readonly flag
                if ( ( new FileInfo( srcFile ).Attributes & FileAttributes.ReadOnly ) != 0 )
                {
                    // A failure to clear the read-only flag is only logged; the move is still
                    // attempted.
                    try { File.SetAttributes( srcFile, FileAttributes.Normal ); }
                    catch ( Exception e ) { AppLog.Log( e ); }
                }

                // An existing file at the destination is deleted before the move.
                if ( File.Exists( dstPath ) )
                    FileUtil.Delete( dstPath );

                File.Move( srcFile, dstPath );

                // The move counts as successful only if the destination exists with the source's
                // original length.
                if ( ! File.Exists( dstPath ) || new FileInfo( dstPath ).Length != size )
                    return false;

                FileUtil.CheckEmptyFolder( srcFile );
                return true;
            }
            catch ( Exception e )
            {
                AppLog.Log( "Moving file: " + srcFile, e );
                return false;
            }
        }
    
        private void DeleteFiles( List<string> files )
        {
            foreach ( string file in files )
            {
                // Each file is deleted, then its folder is passed to CheckEmptyFolder.
                FileUtil.Delete( file );
                FileUtil.CheckEmptyFolder( file );
            }
        }

        private class Archive 
        {
            public UnRarUtil.RarPart RarPart;
            /// <summary>
            /// Path of the part with number 0, or null when that part is not among the files.
            /// </summary>
            public string FirstFile;
            public List<string> Files = new List<string>();
        }

        private class ArchiveFile
        {
            /// <summary>
            /// Entry name exactly as stored in the archive. It is the key used to look up the
            /// destination path during extraction.
            /// </summary>
            public string OriginalName;
            public string FileName;
            /// <summary>
            /// Relative folder below the output folder. It is changed by FlattenArchiveFolders and
            /// AddArchiveFolder.
            /// </summary>
            public string SubFolder;
            public long Size;
            public long CRC;
        }

        private void FindPreviewAndInfoFile( string folder )
        {
            try
            {
                // Only files directly in the folder are scanned, not those in subfolders.
                foreach ( string file in Directory.GetFiles( folder ) )
                {

                    // The first file that qualifies as an info file is kept.
                    if ( task.NfoFile == null && SearchResultDatabase.IsNfoFile( file, new FileInfo( file ).Length ) )
                        task.NfoFile = file;

                    // scan rar file for player support
                    if ( task.PreviewFile == null && UnRarUtil.IsRarFile( file ) && RarExtracter.ContainsPlayableFiles( file ) )
                        task.PreviewFile = file;
                    else if ( Player.CanPlayFile( file ) )
                        task.PreviewFile = file;
                }
            }
            catch ( Exception )
            {
            }
        }

        void unrar_ExtractionProgress( object sender, ExtractionProgressEventArgs e )
        {
            if ( task.Size > 0 ) 
            {
                // BytesExtracted is treated as a per-entry counter. A drop means a new entry
                // started, so its full value is added. Example: with task.Size 1000, events of 300
                // and 600 give a total of 600, and a following 200 gives 800, which is 80%.
                if ( e.BytesExtracted >= lastExtracted )
                    totalExtracted += e.BytesExtracted - lastExtracted;
                else
                    totalExtracted += e.BytesExtracted;
                lastExtracted = e.BytesExtracted;

                int percent = (int) ( totalExtracted * 100 / task.Size );
                // The percentage is clamped to 0–100.
                percent = Math.Min( 100, percent );
                percent = Math.Max( 0, percent );
                task.Progress = percent;
            }
        }
    }
}
