/*
 * Collects log messages in memory and hands them to pluggable writers. Log drops entries whose
 * origin is masked, appends each entry to a capped history list, and queues it for the writers.
 * The queue is drained only once at least one writer is registered, so entries logged earlier are
 * replayed in order with the first entry after a writer is added. Trace logs only for enabled
 * masks, and AppLogTraceListener feeds System.Diagnostics trace output into the same path.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace NntpApp.nntp {
	public class LogTimer {
		
		private DateTime time = DateTime.Now;
		
		public LogTimer() {
		}
		
		/// <summary>
		/// Elapsed wall-clock milliseconds since construction, so each read gives a fresh value.
		/// </summary>
		public double Time => (DateTime.Now - time).TotalMilliseconds;
		/// <summary>
		/// Prefixing string.Empty turns the double into string concatenation, e.g. "12.5ms".
		/// </summary>
		public override string ToString() => string.Empty + Time + "ms";
	}
	
	/// <summary>
	/// Sink for log entries: AppLog calls WriteLog once per entry, and Flush and Close across every
	/// registered writer on request.
	/// </summary>
	public abstract class AppLogWriter {
		public abstract void Flush();
		public abstract void Close();
		public abstract void WriteLog(AppLogEntry entry);
	}

	public class AppLogWriterToConsole : AppLogWriter {

		public bool Enabled;
		
		public AppLogWriterToConsole(bool enabled) => Enabled = enabled;
		public override void Close() {}
		public override void Flush() {}
		
		public override void WriteLog( AppLogEntry entry ) {
			if ( Enabled ) {
				if ( entry != null ) System.Console.WriteLine( entry.Message );
				if ( entry.Exception != null ) System.Console.WriteLine( entry.Exception.ToString() );
			}
		}
	}
		
	public class AppLog {
		/// <summary>
		/// Cap on the in-memory history; adding entry 5001 trims the oldest 500, leaving 4501.
		/// </summary>
		private const int MaxEntries = 5000;

		private AppLog() {}
		
		public static List<AppLogWriter> Writers = new List<AppLogWriter>();

		private static List<AppLogEntry> entries = new List<AppLogEntry>();
		/// <summary>
		/// Entries waiting for delivery; they pile up while Writers is empty.
		/// </summary>
		private static List<AppLogEntry> entriesToWrite = new List<AppLogEntry>();
		
		/// <summary>
		/// Masks enabled for Trace output, matched by exact string.
		/// </summary>
		public static List<string> traceMasks = new List<string>();
		/// <summary>
		/// Origins listed here are suppressed entirely by Log.
		/// </summary>
		public static List<string> logMasks = new List<string>();

		public static List<string> TraceMasks => traceMasks;
		public static List<string> LogMasks => logMasks;
		
		public static void FlushLog() {
			foreach( AppLogWriter writer in Writers ) writer.Flush();
		}

		public static void CloseLog() {
			foreach( AppLogWriter writer in Writers ) writer.Close();
		}

		/// <summary>
		/// The mask is prefixed in parentheses, e.g. mask "net" with message "x" logs "(net) x";
		/// the origin is null, so logMasks never filters trace output.
		/// </summary>
		public static void Trace( string mask, string message ) {
			if ( TraceMasks.Contains( mask ) ) Log( null, "(" + mask + ") " +message, null );
		}
		
		public static void Log( string origin, string message ) => Log( origin, message, null );
		public static void Log( string message ) => Log( null, message );
		public static void Log( System.Exception ex ) => Log( null, ex );
		public static void Log( string message, System.Exception exception ) => Log( null, message, exception );
		
		public static void Log( string origin, string message, System.Exception exception ) {
			if ( exception is System.Threading.ThreadAbortException ) return;
			if ( origin != null && logMasks.Contains(origin) ) return;			
			try {
				var entry = new AppLogEntry() { Message = message, Exception = exception };			
				lock( entries ) {
					entries.Add(entry);
					if ( entries.Count > MaxEntries ) entries.RemoveRange( 0, 500 );	// Discard outdated entries if enough entries are there
				}
				lock ( entriesToWrite ) {
					entriesToWrite.Add(entry);
					// Writers are called while the entriesToWrite lock is held, so entries reach
					// writers one at a time in queue order.
					if ( Writers.Count > 0 ) {
						foreach( AppLogEntry e in entriesToWrite ) WriteLog(e);
						entriesToWrite.Clear();
					}
				}
			} catch {}
		}
		
		public static List<AppLogEntry> GetEntries() {
			lock( entries ) {
				return new List<AppLogEntry>(entries);  // Return a copy to avoid possible concurrency issues
			}
		}

		private static void WriteLog( AppLogEntry entry ) {
			foreach( AppLogWriter writer in Writers ) writer.WriteLog( entry );
		}
	}

	public class AppLogEntry {
		public string Message;
		public Exception Exception;
	}
	
	public class AppLogTraceListener : System.Diagnostics.TraceListener {

		private string prefix;

		public AppLogTraceListener( string prefix ) => this.prefix = prefix;
		/// <summary>
		/// Write and WriteLine both produce a separate log entry with the prefix; partial lines are
		/// not buffered.
		/// </summary>
		public override void Write( string message ) => AppLog.Log( prefix + message );
		public override void WriteLine( string message ) => AppLog.Log( prefix + message );
	}
}
