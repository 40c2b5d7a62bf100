/*
 * Runs the external unrar program and delivers its output line by line. UnRarCommand.Call starts
 * the process with standard output and standard error redirected and starts one reader thread per
 * stream. Each thread enqueues lines into the command's shared queue and pulses the command's
 * monitor, and it sets a finished flag when its stream ends. ReadLine blocks on that monitor until
 * a line is queued or both streams are done, so callers loop on it until it returns false and then
 * call Finished. UnRarCmdUtil supplies the executable path, argument escaping and the mapping from
 * error text to UnRarError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using NntpApp.util;

namespace NntpApp.nntp.rar.cmdline {
	public class UnRarCmdUtil {

		/**
		 * Command line escaping
		 */
		public static string Esc (string str) {
			// Whitespace, NUL and double quotes become spaces, so the value cannot end the
			// surrounding quotes in the argument string; e.g. my "file".rar becomes my  file .rar.
			if (str == null)
				return null;
			StringBuilder sb = new StringBuilder (str.Length);
			foreach (char c in str) {
				if (Char.IsWhiteSpace (c) || c == 0 || c == '"')
					sb.Append (' ');
				else
					sb.Append (c);
			}
			return sb.ToString ();
		}

		/// <summary>
		/// Only these three substrings throw; any other line, including a blank one, returns
		/// without effect.
		/// </summary>
		public static void CheckError (string line) {
			if (line == null || line.Trim ().Length == 0)
				return;
			if (line.Contains ("Encrypted file"))
				throw new UnRarError (UnRarErrorCode.Encrypted, line);
			if (line.Contains ("CRC failed"))
				throw new UnRarError (UnRarErrorCode.CrcFailed, line);
			if (line.Contains ("Cannot open"))
				throw new UnRarError (UnRarErrorCode.IOError, line);
		}

		public static string GetUnrarPath () {
			// On Linux the bare name is resolved through the search path; elsewhere the executable
			// is expected in the application folder.
			if (PlatformSpecific.Instance.IsLinux)
				return "unrar";
			return Path.Combine (Program.AppPath, "unrar.exe");
		}

		public static bool IsUnrarInstalled () {
			try {
				// On Linux presence is not checked here, so true is returned.
				if (PlatformSpecific.Instance.IsLinux)
					return true;
				string file = GetUnrarPath ();
				if (file == null)
					return false;
				return File.Exists (file);
			} catch (Exception e) {
				AppLog.Log (e);
				return false;
			}
		}
	}

	public class UnRarCommand {

		private class OutputLine {
			public string Line;
			public bool IsError;
		}

		private class CopyProcessOutput {
			private StreamReader reader;
			private bool isError;
			private UnRarCommand cmd;

			public CopyProcessOutput (StreamReader reader, UnRarCommand cmd, bool isError) {
				this.reader = reader;
				this.isError = isError;
				this.cmd = cmd;

				// The thread starts in the constructor, so callers need not keep a reference to
				// this object.
				ThreadUtil.StartThread ("Unrar", Run);
			}

			private void Run () {
				try {
					while (true) {
						string line = reader.ReadLine ();
						if (line == null)
							break;

						OutputLine outl = new OutputLine ();
						outl.Line = line;
						outl.IsError = isError;

						// Locks the same monitor that ReadLine waits on, so a waiting reader wakes
						// for each new line.
						lock (cmd) {
							cmd.lines.Enqueue (outl);
							Monitor.PulseAll (cmd);
						}
					}
				} catch {
				} finally {
					lock (cmd) {
						if (isError)
							cmd.finishedError = true;
						else
							cmd.finishedOutput = true;
						Monitor.PulseAll (cmd);
					}
				}
			}
		}

		private static bool LogOutput = false;
		private Queue<OutputLine> lines = new Queue<OutputLine> ();
		private string param;
		private Process process;
		private bool finishedOutput;
		private bool finishedError;

		public UnRarCommand (string param) {
			this.param = param;
		}

		/// <summary>
		/// Resets only the finished flags; the line queue is left as it is.
		/// </summary>
		public void Call () {
			finishedOutput = false;
			finishedError = false;

			process = new Process ();
			process.StartInfo.FileName = UnRarCmdUtil.GetUnrarPath ();
			process.StartInfo.Arguments = param;
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.RedirectStandardError = true;
			process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			process.StartInfo.ErrorDialog = false;
			process.StartInfo.CreateNoWindow = true;
			process.Start ();

			new CopyProcessOutput (process.StandardOutput, this, false);
			new CopyProcessOutput (process.StandardError, this, true);
		}

		/// <summary>
		/// Queued lines are drained before the end is reported, so lines arriving just before both
		/// streams finish are still returned. Monitor.Wait releases the lock while blocked, which
		/// lets the reader threads enqueue.
		/// </summary>
		public bool ReadLine (out string line, out bool isError) {
			lock (this) {
				while (true) {
					if (lines.Count > 0) {
						var o = lines.Dequeue ();
						line = o.Line;
						isError = o.IsError;
						if (isError) {
							if (o.Line != null && o.Line.Trim().Length > 0)
								AppLog.Log ("Unrar error: " + o.Line);
						} else {
							if (LogOutput)
								AppLog.Log (o.Line);
						}
						return true;
					}
					if (finishedOutput && finishedError) {
						line = null;
						isError = false;
						return false;
					}
					Monitor.Wait (this);
				}
			}
		}

		public void Finished () {
			if (process != null) {
				try { process.Close (); } catch { }
				try { process.Dispose (); } catch { }
				process = null;
			}
		}
	}
}
