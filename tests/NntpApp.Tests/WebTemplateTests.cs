using System;
using System.IO;
using System.Text;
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
		/// <summary>
		/// Apart from the tests: Mono runs the type initializers of a method's classes as it
		/// compiles it, and they need the resources TestEnv loads.
		/// </summary>
		public WebTemplateTests()
		{
			TestEnv.Init();
		}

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
			Assert.Null(TemplateParser.ParseString("{{block Main}}<p>{{title}}</p>", WebTheme.ThemeVista.Name));
		}

		[Fact]
		public void ClearOutputDropsWhatWasWrittenBeforeTheFlush()
		{
			string html = Render(new TemplateElementText("<p>error page</p>"), ctx =>
			{
				ctx.Write("<p>half a page</p>");
				ctx.ClearOutput();
			});

			Assert.Equal("<p>error page</p>", html);
		}

		[Fact]
		public void LoginPageIsServedWithItsForm()
		{
			string response = TestWeb.Get("/login?r=/search");

			Assert.StartsWith("HTTP/1.1 200", response);
			Assert.Contains("<title>Login - ", response);
			Assert.Contains("<form id=\"login\" name=\"login\" method=\"post\" action=\"/login\">", response);
			Assert.Contains("name=\"username\"", response);
			Assert.Contains("name=\"password\"", response);
			Assert.Contains("<input type=\"hidden\" name=\"r\" value=\"/search\">", response);
			Assert.Contains("href=\"/res/" + WebTheme.Current.ID + "/style.css\"", response);
			Assert.EndsWith("</html>\n", response);
		}

		[Fact]
		public void NfoTextSplitsALineOf140CharactersWithoutRepeatingIt()
		{
			// WebNfoFile is internal: reached as NfoViewer and ViewFilegroup call it
			System.Reflection.MethodInfo convert = typeof(WebPage).Assembly.GetType("NntpApp.web.WebNfoFile").GetMethod("Convert");
			string line = new string('x', 140);
			Assert.Equal(line + "\r\nend\r\n", convert.Invoke(null, new object[] { Encoding.ASCII.GetBytes(line + "\r\nend") }));
		}
	}
}
