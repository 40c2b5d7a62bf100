using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NntpApp.nntp;
using NntpApp.util;
using NntpApp.util.httpd;
using NntpApp.web;
using Xunit;

namespace NntpApp.Tests
{
	/// <summary>
	/// The template engine of the web interface, and a page served by ZalraDorServlet through the
	/// httpd classes. Shares the AppConfig singleton with other tests of this collection.
	/// </summary>
	public class WebTemplateTests
	{
		static string Render(WebElement element, Action<WebContext> setVariables)
		{
			MemoryStream stream = new MemoryStream();
			WebContext ctx = new WebContext();
			ctx.Response = new HttpResponse(stream);
			setVariables(ctx);
			element.Print(ctx);
			ctx.Flush();
			ctx.Response.Close();
			string text = Encoding.UTF8.GetString(stream.ToArray());
			return text.Substring(text.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4).TrimStart('\uFEFF');
		}

		[Fact]
		public void BlocksPrintTheirVariablesEscapedOrRawAndUnsetOnesAsNothing()
		{
			TestEnv.Init();
			Template template = TemplateParser.ParseString(
				"comment outside blocks\n{{block Main}}<p>{{title}}|{{html}}|{{missing}}|{{count}}|{{inner}}</p>{{end}}\n" +
				"{{block Inner}}<i>{{title}}</i>{{end}}", WebTheme.ThemeVista.Name);

			// As the views do: the block is taken before its variables are set.
			WebElement main = template.Get("Main");
			string html = Render(main, ctx =>
			{
				ctx.Set("title", "Tom & <Jerry>");
				ctx.SetNoEsc("html", "<b>bold</b>");
				ctx.Set("count", 42);
				ctx.Set("inner", template.Get("Inner"));
			});

			Assert.Equal("<p>Tom &amp; &lt;Jerry&gt;|<b>bold</b>||42|<i>Tom &amp; &lt;Jerry&gt;</i></p>", html);
		}

		[Fact]
		public void BrokenTemplateGivesNull()
		{
			TestEnv.Init();
			Assert.Null(TemplateParser.ParseString("{{block Main}}<p>{{title}}</p>", WebTheme.ThemeVista.Name));
		}

		[Fact]
		public void ClearOutputDropsWhatWasWrittenBeforeTheFlush()
		{
			TestEnv.Init();
			string html = Render(new TemplateElementText("<p>error page</p>"), ctx =>
			{
				ctx.Write("<p>half a page</p>");
				ctx.ClearOutput();
			});

			Assert.Equal("<p>error page</p>", html);
		}

		static string Request(int port, string request)
		{
			using (TcpClient client = new TcpClient())
			{
				client.Connect(IPAddress.Loopback, port);
				NetworkStream stream = client.GetStream();
				byte[] data = Encoding.ASCII.GetBytes(request);
				stream.Write(data, 0, data.Length);
				client.ReceiveTimeout = 20000;
				return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
			}
		}

		internal static string Serve(string request)
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			HttpServer server = new HttpServer();
			server.AddServlet("/", new ZalraDorServlet());
			server.Bind(IPAddress.Loopback, port);
			Thread thread = new Thread(server.Run);
			thread.IsBackground = true;
			thread.Start();
			try
			{
				return Request(port, request);
			}
			finally
			{
				server.Cancel();
			}
		}

		[Fact]
		public void LoginPageIsServedWithItsForm()
		{
			TestEnv.Init();
			string response = Serve("GET /login?r=/search HTTP/1.0\r\nHost: 127.0.0.1\r\n\r\n");

			Assert.StartsWith("HTTP/1.1 200", response);
			Assert.Contains("<title>Login - ", response);
			Assert.Contains("<form id=\"login\" name=\"login\" method=\"post\" action=\"/login\">", response);
			Assert.Contains("name=\"username\"", response);
			Assert.Contains("name=\"password\"", response);
			Assert.Contains("<input type=\"hidden\" name=\"r\" value=\"/search\">", response);
			Assert.Contains("href=\"/res/" + WebTheme.Current.ID + "/style.css\"", response);
			Assert.EndsWith("</html>\n", response);
		}
	}
}
