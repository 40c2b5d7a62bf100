/*
 * Describes the Linux platform to shared code: the name "Linux", Linux and Unix flags, RAR
 * support, and the Linux program variant. It returns null, or does nothing, for the unrar
 * implementation, the setup file extension, setup installation, shutdown and the image viewer.
 * Program installs it as PlatformSpecific.Instance.
 */
using System.Security.Cryptography;
using NntpApp.nntp;
using NntpApp.nntp.rar;
using NntpApp.nntp.autodl;
using NntpApp.nntp.update;
using NntpApp.util;


namespace NntpApp.util
{
	public class PlatformSpecificLinux : PlatformSpecific
	{
		public PlatformSpecificLinux()
		{
		}

		public override string Name
		{
			get { return "Linux"; }
		}

		public override bool IsLinux
		{
			get { return true; }
		}

		public override bool IsUnix
		{
			get { return true; }
		}

		public override bool IsRarSupport
		{
			get { return true; }
		}

		/// <summary>
		/// Callers receive null here even though IsRarSupport reports true.
		/// </summary>
		public override Unrar GetUnrarImplementation()
		{
			return null;
		}

		public override ProgramVariant GetProgramVariant()
		{
			return ProgramVariant.Linux;
		}

		public override string GetSetupFileExtension()
		{
			return null;
		}

		public override void InstallSetup(string setupPath)
		{
		}

		public override void Shutdown(ShutdownMode mode)
		{
		}

		protected override nntp.IImageViewer CreateImageViewer()
		{
			return null;
		}
	}
}
