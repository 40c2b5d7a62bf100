/*
 * Serves the API servlet from its own HttpServer on a free loopback port and checks that pause
 * commands change the process-wide pause state read by status replies and the transfer list.
 */
using System.Threading;
using NntpApp.nntp;
using NntpApp.nntp.api;
using NntpApp.util.httpd;
using Xunit;

namespace NntpApp.Tests
{
	/// <summary>
	/// The API servlet as APIServer serves it (on a free port here, so that a running
	/// program that holds 42444 does not answer instead).
	/// </summary>
	public class APIServerTests
	{
		static string Get(int port, string path)
		{
			return TestWeb.Get(port, path);
		}

		[Fact]
		public void StatusAndPauseCommandsShareThePauseStateTheWebShows()
		{
			TestWeb.Port.ToString();
			int port = TestWeb.FreePort();
			HttpServer server = new HttpServer();
			server.AddServlet("/api/", new APIServlet());
			server.Bind(System.Net.IPAddress.Loopback, port);
			Thread thread = new Thread(server.Run);
			thread.IsBackground = true;
			thread.Start();
			try
			{
				Assert.Contains("\"Pause\" : true", Get(port, "/api/json/pause/on"));
				Assert.True(AppEvents.IsPaused);
				Assert.Contains("<Pause>true</Pause>", Get(port, "/api/xml/status"));
				// This page comes from TestWeb's own server, not the API port; while paused it
				// offers pause_off.
				Assert.Contains("cmd/pause_off", TestWeb.Get("/transferlist"));
				Assert.Contains("\"Pause\" : false", Get(port, "/api/json/pause/toggle"));
				Assert.False(AppEvents.IsPaused);
				Assert.Contains("\"DownloadFolder\" : ", Get(port, "/api/json/status"));
				// Unknown commands and the html format both answer 404.
				Assert.StartsWith("HTTP/1.1 404", Get(port, "/api/json/nothing"));
				Assert.StartsWith("HTTP/1.1 404", Get(port, "/api/html/status"));
			}
			finally
			{
				// Pause is process-wide, so it is cleared even after a failed assertion.
				AppEvents.SetPauseDownloads(false);
				server.Cancel();
			}
		}
	}
}
