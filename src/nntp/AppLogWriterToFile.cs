using System;
using System.IO;

namespace NntpApp.nntp
{
	/// <summary>
	/// This class is resposible for managing and writing log messages to a log file
	/// </summary>
	public class AppLogWriterToFile : AppLogWriter
	{
		StreamWriter stream;
		public FileStream fstream;
		public string path;

		DateTime currentLogFileDate;
		private bool RotateLogDaily;
		/// <summary>
		/// constructor
    /// if specified a new file will be opend everyday 
		/// </summary>
		public AppLogWriterToFile(string path) : this(path, false) {}

		public AppLogWriterToFile(string path, bool rotateLogDaily)
		{
			this.RotateLogDaily = rotateLogDaily;
			this.path = path;
			OpenLogFile();
    }


    static DateTime lastWrite = DateTime.Now;
    void OpenLogFile()
    {
      try
      {
        string file = path;
        DateTime today = DateTime.Today;
        // Example: with path "logs\app.log" the file becomes "logs\app_yyyy-MM-dd.log" with
        // today's date filled in.
        if (RotateLogDaily)
          file = Path.GetDirectoryName(file) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(file) + "_" + today.ToString("yyyy-MM-dd") + Path.GetExtension(file);
        // Dated files are appended, so a restart on the same day keeps earlier entries. The
        // undated file is truncated on every open. FileShare.Read lets others read the log while
        // it is being written.
        stream = new StreamWriter(fstream = File.Open(file, RotateLogDaily ? FileMode.Append : FileMode.Create , FileAccess.Write, FileShare.Read));
        currentLogFileDate = today;
      }
      catch (Exception)
      {
        // With stream null, Flush, Close and WriteLog do nothing.
        stream = null;
      }
    }

		/// <summary>
		/// this function will be called by the managing thread, whenever the log should be flushed
		/// can be used to ensure that all information is flushed to the disk
		/// </summary>
		public override void Flush() 
		{
			if (stream != null)
				stream.Flush();
		}

		/// <summary>
		/// this function will be called by the managing thread, whenever the log should be closed
    /// it is the only way to ensure that log information are kept
		/// </summary>
		public override void Close() 
		{
			if (stream != null)
			{
				stream.Close();
				stream = null;
			}
		}

		/// <summary>
		/// this function will be called by the managing thread, whenever a new log message has to be logged
		/// </summary>
		public override void WriteLog(AppLogEntry entry) 
		{
      if (stream != null) 
      {
        lock (stream)
        {
          try
          {
            // With daily rotation the file is reopened on a date change. This moves writing to the
            // new dated file.
            if (RotateLogDaily && DateTime.Today.Equals(currentLogFileDate) == false)
            {
              Close();
              OpenLogFile();
            }

            stream.Write(DateTime.Now + ": ");
            if (entry.Message != null)
              stream.WriteLine(entry.Message);

            if (entry.Exception != null)
              stream.WriteLine(entry.Exception);

            // Flushes at most about every 3 seconds. Other output stays buffered until Flush or
            // Close. lastWrite is static and shared by all instances.
            if ((DateTime.Now - lastWrite).TotalSeconds > 3)
            {
              lastWrite = DateTime.Now;
              stream.Flush();
            }
          }
          catch 
          { 
            stream = null; // Fehler bei write: tritt auf wenn files nicht beschreibbar
          }
        }
      }
		}
	}
}
