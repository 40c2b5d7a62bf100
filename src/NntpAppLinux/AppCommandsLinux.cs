/*
 * Supplies the Linux implementation of the application's command hooks, in which every override
 * either does nothing or returns a fixed answer. Program installs an instance as
 * AppCommands.Instance through one of its queued init functions, so shared code that asks for
 * dialogs, views or file opening gets no visible reaction on this platform.
 */
using System.Collections.Generic;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Ntt;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using NntpApp.nntp.rar;
using NntpApp.nntp.config;
using NntpApp.nntp.scheduler;
using NntpApp.nntp;
using NntpApp.util;


namespace NntpAppLinux
{
	/// <summary>
	/// Keeps only a parameterless constructor and overrides; it holds no state of its own.
	/// </summary>
	internal class AppCommandsLinux : AppCommands
	{
		public AppCommandsLinux()
		{
		}
		
		public override void ShowProviderInfo()
		{
		}

		public override void ShowFlatrateInfo()
		{
		}

		public override void OpenView(Link viewLink)
		{
		}

		public override void ShowFlatrateNotAvailable()
		{
		}

		public override void ShowFilegroupFiles(string groupName, Filegroup thread, string title, FilegroupView view)
		{
		}

		public override void ShowDownloadLimitInfo()
		{
		}

		public override void ShowAccountInvalidInfo()
		{
		}

		public override void InstallSetup(string setupPath)
		{
		}

		/// <summary>
		/// Reports false for every path and flag, so callers always see the file as not opened.
		/// </summary>
		public override bool OpenFile(string path, bool inExternalApp, List<string> allFiles, List<Article> articles)
		{
			return false;
		}

		/// <summary>
		/// The out parameter must be assigned before returning, so it is set to false alongside the
		/// null password, telling the caller that no password was given and none may be submitted.
		/// </summary>
		public override string AskRarArchivePassword(out bool allowSubmitPassword)
		{
			allowSubmitPassword = false;
			return null;
		}

		public override void RunSchedulerAction(SchedulerAction action)
		{
		}

		public override void UpdateGUI()
		{
		}

		public override void ShowConfigForm(ConfigTarget target)
		{
		}

		public override void OpenNewsgroup(string newsgroup)
		{
		}

		public override void RunUpdateCheck()
		{
		}

		public override void ShowAccountDisabledInfo()
		{
		}

		public override void ShowAccountNotExistsInfo()
		{
		}

	}
}
