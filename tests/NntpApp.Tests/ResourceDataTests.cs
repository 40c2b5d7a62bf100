using System;
using System.IO;
using NntpApp.nntp;
using NntpApp.nntp.server;
using NntpApp.util;
using NntpApp.web;
using Xunit;

namespace NntpApp.Tests
{
	/// <summary>
	/// Reads the Resources.res the build packs from src/resources/ and copies next to the test
	/// assembly, where ResourceData looks for it (Program.AppPath unset: the base directory).
	/// </summary>
	public class ResourceDataTests
	{
		/// <summary>
		/// Apart from the tests: Mono runs the type initializers of a method's classes as it
		/// compiles it, and they need the resources TestEnv loads.
		/// </summary>
		public ResourceDataTests()
		{
			TestEnv.Init();
		}

		[Fact]
		public void ThemeTemplateFallsBackToThePackedGlobalTemplate()
		{
			Assert.NotNull(WebUtil.GetTemplate("page", WebTheme.ThemeVista.Name));
		}

		[Fact]
		public void LanguageFileHoldsTheTextsTheCodeLooksUp()
		{
			// A missing entry shows the key itself.
			foreach (WebTheme theme in WebTheme.AllThemes)
				Assert.NotEqual("theme_" + theme.Name, theme.TranslatedName);
			foreach (ServerCategory category in ServerCategory.List)
				Assert.NotEqual(category.Code, category.Title);
		}

		[Fact]
		public void DefaultNewsgroupListsComeFromTheResourceFile()
		{
			// in a folder without the lists (other tests save the program's lists in its config
			// folder); the resource file is searched by the file name
			string dir = TestEnv.NewTempDir();
			NewsgroupList all = new NewsgroupList(Path.Combine(dir, "groups.dat"), 7);
			Assert.NotNull(all.Find("alt.binaries.sample.music"));

			NewsgroupList subscribed = new NewsgroupList(Path.Combine(dir, "subscribed.dat"), 0);
			Assert.Contains(subscribed.GetSubscribedGroupsAssignedToCategory(), g => g.Name == "alt.binaries.sample");
		}
	}
}
