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
		static readonly object sync = new object();

		static void Init()
		{
			lock (sync)
			{
				// The singletons may be set up already by another test class of this run. An empty
				// config folder makes the newsgroup lists fall back to the resource file.
				if (AppConfig.Instance == null)
				{
					Program.CfgPath = Path.Combine(Path.GetTempPath(), "NntpApp.Tests." + Guid.NewGuid().ToString("N"));
					Directory.CreateDirectory(Program.CfgPath);
					PlatformSpecific.Instance = new PlatformSpecificLinux();
					AppConfig.Initialize(new NntpConfigAccessor());
				}
				if (ResourceData.Instance == null)
					ResourceData.Initialize();
				if (XResourceLoader.Instance == null)
					XResourceLoader.Initialize();
			}
		}

		[Fact]
		public void ThemeTemplateFallsBackToThePackedGlobalTemplate()
		{
			Init();
			Assert.NotNull(WebUtil.GetTemplate("page", WebTheme.ThemeVista.Name));
		}

		[Fact]
		public void LanguageFileHoldsTheTextsTheCodeLooksUp()
		{
			Init();
			// A missing entry shows the key itself.
			foreach (WebTheme theme in WebTheme.AllThemes)
				Assert.NotEqual("theme_" + theme.Name, theme.TranslatedName);
			foreach (ServerCategory category in ServerCategory.List)
				Assert.NotEqual(category.Code, category.Title);
		}

		[Fact]
		public void DefaultNewsgroupListsComeFromTheResourceFile()
		{
			Init();
			NewsgroupList all = new NewsgroupList("groups.dat", 7);
			Assert.NotNull(all.Find("alt.binaries.sample.music"));

			NewsgroupList subscribed = new NewsgroupList("subscribed.dat", 0);
			Assert.Contains(subscribed.GetSubscribedGroupsAssignedToCategory(), g => g.Name == "alt.binaries.sample");
		}
	}
}
