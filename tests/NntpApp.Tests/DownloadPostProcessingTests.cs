/*
 * Checks that DownloadPostProcessing.Run, given a task and a list of downloaded files, joins the
 * numbered pieces of one file in piece order into the output folder and moves the other files
 * there. Desc writes each file to disk before the run sees it. The task's DeleteWhenFinished is
 * set to false before Run.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using NntpApp.nntp.autodl;
using NntpApp.par;
using Xunit;

namespace NntpApp.Tests
{
	public class DownloadPostProcessingTests
	{
		/// <summary>
		/// Writes CONTENT to DIR/NAME and returns a FileDescription whose name and path point at
		/// that file.
		/// </summary>
		private static FileDescription Desc(string dir, string name, string content)
		{
			FileDescription d = new FileDescription();
			d.FileName = name;
			d.FilePath = Path.Combine(dir, name);
			File.WriteAllText(d.FilePath, content);
			return d;
		}

		[Fact]
		public void JoinsNumberedPiecesInOrderAndMovesOtherFiles()
		{
			TestEnv.Init();
			string dir = TestEnv.NewTempDir();
			string outFolder = Path.Combine(dir, "out");
			List<FileDescription> files = new List<FileDescription>();
			// The pieces are added out of order, .002 before .001, so the joined "AAABBB" proves
			// that the pieces are sorted by their number and not by list order.
			files.Add(Desc(dir, "movie.avi.002", "BBB"));
			files.Add(Desc(dir, "readme.nfo", "info"));
			files.Add(Desc(dir, "movie.avi.001", "AAA"));
			DownloadTask task = new DownloadTask(new List<NntpApp.nntp.Article>(), "id", 0, "movie", dir, false, null, null, false);
			task.DeleteWhenFinished = false;

			Assert.True(new DownloadPostProcessing(task, files, outFolder).Run());
			Assert.Equal("AAABBB", File.ReadAllText(Path.Combine(outFolder, "movie.avi"), Encoding.ASCII));
			Assert.True(File.Exists(Path.Combine(outFolder, "readme.nfo")));
			// Besides moving the .nfo file, the run records its new path on the task.
			Assert.Equal(Path.Combine(outFolder, "readme.nfo"), task.NfoFile);
		}
	}
}
