/*
 * Builds a PLS playlist as text in memory. The constructor writes the header, and each AddEntry
 * appends numbered File, Title and Length lines. The footer with the entry count and version is
 * added only when the text is read or saved, so entries can be added at any time before that.
 */
using System;
using System.IO;
using System.Text;

namespace NntpApp.util {
	
	public class PLSPlaylistCreator {
		private int fileNum;
		private StringBuilder buf = new StringBuilder();
		
		public PLSPlaylistCreator() {
			AddLine("[playlist]");
			fileNum = 1;
		}
		
		public void AddEntry(string url, string title) {
			// Entries without a known duration get Length -1.
			AddEntry(url, title, -1);
		}
		
		public void AddEntry(string url, string title, int lengthSeconds) {
			AddLine("File" + fileNum +"=" + url);
			AddLine("Title" + fileNum +"=" + title);
			AddLine("Length" + fileNum +"=" + lengthSeconds);
			fileNum++;
		}
		
		private void AddLine(string txt) {
			buf.Append(txt);
			buf.Append("\r\n");
		}
		
		public string GetAsString() {
			return buf.ToString()
				+ "NumberOfEntries=" + (fileNum-1) + "\r\n"
				+ "Version=2\r\n";
		}
		
		public string GetAsTempFile() {
			string tempPath = Path.GetTempPath() + DateTime.Now.Ticks + ".pls";
			SaveToFile(tempPath);
			return tempPath;
		}
		
		public void SaveToFile(string path) {
			FileUtil.SaveStringToFile(GetAsString(), path, Encoding.UTF8);
		}
	}
}
