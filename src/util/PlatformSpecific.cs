/*
 * An abstract per-platform service layer, reached through the static Instance, which must be
 * assigned before use. It supplies defaults that subclasses override for OS detection, choice of
 * the PAR2 and unrar helpers, process launching, UI threading and image viewing. It also stores
 * the account password and login in AppConfig. Credentials are cached after the first read or
 * write. Reads of older storage levels rewrite the value through SetPassword or SetUsername and
 * save the config. Many virtual members throw NotImplementedException and must be overridden
 * before they are called.
 */
using System;

using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO;

using NntpApp.nntp;
using NntpApp.nntp.server;
using NntpApp.nntp.rar;
using NntpApp.nntp.rar.cmdline;
using NntpApp.nntp.update;
using NntpApp.par;
using System.Security.Cryptography;

namespace NntpApp.util {
	public abstract class PlatformSpecific {
		private static PlatformSpecific instance = null;
		protected static string cmdline = null;
		/// <summary>
		/// Set once per process by checking whether the Mono runtime type can be loaded.
		/// </summary>
		private static bool isMono = Type.GetType("Mono.Runtime") != null;
		private Par2Calc par2Calc;
		/// <summary>
		/// Held weakly so that a closed viewer can be collected.
		/// </summary>
		private WeakReference sImageViewer;

		/// <summary>
		/// The flag lets a cached null (no password stored) be told apart from a value not yet
		/// read.
		/// </summary>
		private bool isPasswordUsedCached;
		private string passwordUserCached;

		private bool isLoginUsedCached;
		private string loginUserCached;
		
		protected PlatformSpecific()
		{
			
		}
		
		public static PlatformSpecific Instance {
			get {
				return PlatformSpecific.instance;
			}
			set {
				PlatformSpecific.instance = value;
				AppLog.Log("PlatformSpecific.Instance is " + value);
			}
		}
		
		/// <summary>
		/// Returns false for a null path, for any exception while creating or inspecting the
		/// directory, or when the directory has the Offline attribute; an existing directory is
		/// accepted without creating it.
		/// </summary>
		public virtual bool CreateDirectory(string path)
		{
			try {
				if (path == null) {
					return false;
				}
				if (!Directory.Exists(path)) {
					Directory.CreateDirectory(path);
				}
				DirectoryInfo info = new DirectoryInfo(path);
				if ((info.Attributes & FileAttributes.Offline) != 0) {
					return false;
				}
			} catch {
				return false;
			}
			return true;
		}

		private void HideMainWindow() {
		}
		
		public virtual bool IgnoreFile(string name)
		{
			// Only the file name is tested, in lower case, so "dir/Thumbs.DB" is ignored.
			string test = Path.GetFileName(name).ToLower();
			if (test.EndsWith(".tmp") || test.EndsWith("thumbs.db")) {
				return true;
			}
			
			return false;
		}
		
		public virtual void BootstrapFramework(string[] args)
		{
			
		}
		
		public virtual void RunApplication(string[] args)
		{
			// cmdline is stored before BootstrapFramework runs, so overrides can read it during
			// startup.
			PlatformSpecific.cmdline = Program.GetCommandLineParam(args);
			AppLog.Trace("lang", "cmdline is " + cmdline);
			BootstrapFramework(args);
		}
		
		public static bool DetectLinux()
		{
			try {
				// A marker file named linux in the application directory decides the result; file
				// system errors are logged and treated as not found.
				if (File.Exists(Path.Combine(Program.AppPath, "linux"))) {
					return true;
				}
			} catch (Exception e) {
				AppLog.Log(e);
			}
			return false;
		}
		
		public virtual bool IsMono
		{
			get { return PlatformSpecific.isMono; }
		}

		public static bool DetectMacOS()
		{
			try {
				if (File.Exists(Path.Combine(Program.AppPath, "macos"))) {
					return true;
				}
			} catch (Exception e) {
				AppLog.Log(e);
			}
			
			// Without a macos marker file, the check falls back to the platform code reported by
			// the runtime.
			try {
				int platform = (int) Environment.OSVersion.Platform;
				if (platform == 4 || platform == 128)	{
					return true;
				}
			} catch (Exception e) {
				AppLog.Log(e);
			}
			return false;
		}
		
		public virtual int GetMaximumFilenameLength() {
			return 50;
		}
		
		public Par2Calc GetPar2CalcImplementation()
		{
			// Creates one calculator lazily under the instance lock. The checks run in the order
			// Windows, Mac, Unix, and a later match replaces an earlier choice. If no platform
			// matches or every matching constructor throws, Par2CalcImplDotNet is used.
			lock (this) {
				if (par2Calc == null) {
					if (IsWindows) {
						try {
							par2Calc = new Par2CalcImplWindows();
						} catch (Exception e) {
							AppLog.Log(e);
						}
					}
					if (IsMac) {
						try {
							par2Calc = new Par2CalcImplMacOSX();
						} catch (Exception e) {
							AppLog.Log(e);
						}
					}
					if (IsUnix) {
						try {
							par2Calc = new Par2CalcImplLinux();
						} catch (Exception e) {
							AppLog.Log(e);
						}
					}
					if (par2Calc == null) {
						par2Calc = new Par2CalcImplDotNet();
					}
				}
				return par2Calc;
			}
		}
		
		public virtual Unrar GetUnrarImplementation()
		{
			lock (this) {
				// Creates a new instance on every call: the Mac implementation when on Mac and its
				// constructor succeeds, otherwise the Windows one.
				if (IsMac) {
					try {
						return new UnrarImplMacOSX();
					} catch (Exception e) {
						AppLog.Log(e);
					}
				}
				return new UnrarImplWindows();
			}
		}

		public virtual string GetVLCPath() {
			throw new NotImplementedException();
		}
		
		#region -- CreateStartInfoToOpenDocumentWithApp --
		public ProcessStartInfo CreateStartInfoToOpenDocumentWithApp(string document, string app) {
			return CreateStartInfoToOpenDocumentWithApp(document, app, null);
		}
		
		public virtual ProcessStartInfo CreateStartInfoToOpenDocumentWithApp(string document, string app, string args)
		{
			throw new NotImplementedException();
		}
		#endregion

		public virtual string GetMacAddress() {
			// default implementation
			return null;
		}
		
		public virtual bool IsRarSupport {
			get {
				return UnRarCmdUtil.IsUnrarInstalled();
			}
		}

		public virtual void ExecuteInMainThreadWait(ThreadStart code) {
			throw new NotImplementedException();
		}

		public virtual void ExecuteInMainThreadNoWait(ThreadStart code) {
			throw new NotImplementedException();
		}
				
		/// <summary>
		/// Reuses the previous viewer after clearing it when it is still reachable and not
		/// disposed; otherwise it creates one through CreateImageViewer and tracks it weakly.
		/// </summary>
		public IImageViewer GetImageViewer() {
			IImageViewer imageViewer = null;
			if (sImageViewer != null) {
				imageViewer = sImageViewer.Target as IImageViewer;
				if (imageViewer != null && !imageViewer.IsDisposed) {
					imageViewer.Clear();
					return imageViewer;
				}
			}
			imageViewer = CreateImageViewer();
			sImageViewer = new WeakReference(imageViewer);
			return imageViewer;
		}

		protected virtual IImageViewer CreateImageViewer() {
			throw new NotImplementedException();
		}

		/// <summary>
		/// The default deletes the file directly; exceptions from File.Delete reach the caller.
		/// </summary>
		public virtual bool DeleteFileUsingRecycleBin(string filePath) {
			// default impl
			File.Delete(filePath);
			return true;
		}

		#region render browser
		
		public virtual bool SupportWebbrowser {
			get {
				return false;
			}
		}
		
		#endregion

		
		public virtual bool IsWindows {
			get {
				return false;
			}
		}
		
		public virtual bool IsUnix {
			get {
				return false;
			}
		}
		
		public virtual bool IsMac {
			get {
				return false;
			}
		}
		
		public virtual bool IsLinux {
			get {
				return false;
			}
		}
		
		public bool IsNotWindows {
			get {
				return !IsWindows;
			}
		}

		public bool IsMacOrUnix {
			get {
				return IsMac || IsUnix;
			}
		}

		public virtual bool IsWindowsGUI {
			get {
				return IsWindows && IsGUI;
			}
		}
		
		public virtual bool IsMacGUI {
			get {
				return IsMac && IsGUI;
			}
		}

		protected bool IsValidMacAddress(string address) {
			if(StringUtil.IsNotEmpty(address)) {
				if (address != "50:50:54:50:30:30" && address != "00:00:00:00:00:00"
				    && address != "33:50:6F:45:30:30" && address != "20:41:53:59:4E:FF") {
					return true;
				}
			}
			return false;
		}
		
		public virtual bool IsFileTypeRegistered(string extension) {
			return false;
		}
		
		public virtual bool IsGUI {
			get {
				return false;
			}
		}
		
		// 30 sec
		public virtual int GetDelayedSaveWait(DelayedSaveFile file) {
			// Wait in milliseconds per file kind: 30 s for the newsgroup list, 15 s for the
			// config, 120 s for article status, and 30 s for anything else.
			if(file == DelayedSaveFile.NewsgroupList) {
				return 30000;
			} else if(file == DelayedSaveFile.ConfigFile) {
				return 15000;
			} else if(file == DelayedSaveFile.ArticleStatus) {
				return 120000;
			}
			return 30000;
		}
		
		public virtual string Name
		{
			get { throw new NotImplementedException(); }
		}
		
		public virtual ProgramVariant GetProgramVariant() {
			throw new NotImplementedException();
		}

		public static string GetProgramVariantDescription(ProgramVariant variant) {
			switch (variant) {
			case ProgramVariant.Windows:
				return "Windows";

			case ProgramVariant.OSX_DMG_Universal:
				return "Mac OS X (DMG)";

			case ProgramVariant.OSX_DMG_i386:
				return "Mac OS X (DMG 386)";

			case ProgramVariant.OSX_DMG_PPC:
				return "Mac OS X (DMG PPC)";

			case ProgramVariant.OSX_PKG_Universal:
				return "Mac OS X (PKG)";

			case ProgramVariant.OSX_PKG_i386:
				return "Mac OS X (PKG 386)";

			case ProgramVariant.OSX_PKG_PPC:
				return "Mac OS X (PKG PPC)";

			case ProgramVariant.Linux:
				return "Linux";

			case ProgramVariant.Linux_DEB:
				return "Linux (DEB)";

			case ProgramVariant.Linux_RPM:
				return "Linux (RPM)";
			}
			return "Unknown";
		}
		
		public virtual string GetProgramVersion() {
			return Partner.Instance.GetVersion();
		}
		
		public virtual string GetSetupFileExtension() {
			throw new NotImplementedException();
		}
		
		public virtual void InstallSetup(string setupPath) {
			throw new NotImplementedException();
		}
		
		public virtual void Shutdown(ShutdownMode mode) {
			throw new NotImplementedException();
		}

		#region Password / Username management
		/// <summary>
		/// After the first call the cached result is returned, even when it is null, until
		/// SetPassword replaces it.
		/// </summary>
		public virtual string GetPassword() {
			if (isPasswordUsedCached) {
				return passwordUserCached;
			}
			string passwordUser = _GetPassword();
			passwordUserCached = passwordUser;
			isPasswordUsedCached = true;
			return passwordUser;
		}
		
		private string _GetPassword() {
			// "v" is the storage level written by SetPassword, "u" holds the stored data and "sp"
			// the salt key; a missing level reads as 0.
			int v = AppConfig.Instance.GetInt("v", 0);
			string onlineAccount = AppConfig.Instance.GetString("u");
			string saltKey = AppConfig.Instance.GetString("sp");
			// If the legacy entry exists it is removed, decoded and stored again through
			// SetPassword. Otherwise the level is set to 1, so the lookup is not repeated.
			if (v == 0) {
				// v=0: legacy value stored under an obfuscated key => migrate to the current level
				string decodedKey = Encode("qxe");
				string old = AppConfig.Instance.GetString(decodedKey);
				if (old == null) {
					AppConfig.Instance.Set("v", 1);
					return null;
				} else {
					// remove the legacy entry and store the password again
					AppConfig.Instance.Set(decodedKey, null);

					old = Decode(old);
					SetPassword(old);
					AppConfig.Instance.Save();
					return old;
				}
			} else if (v == 1) {
				// v=1: |v1: nicht vorhanden
				return null;
			} else if(v == 2) {
				// v=2: |v2: ohne Login
				return String.Empty;
			} else if (v == 3) {
				// v=3: |v3: u obfuscated (XOR)
				if (onlineAccount != null) {
					// Undoes the fallback encoding from SetPassword: XOR with an index-dependent
					// value, then reverse.
					onlineAccount = StringUtil.Reverse(XOR(onlineAccount, 204));
				}
				return onlineAccount;
			} else if(v == 4) {
				// v=4: |v4: u obfuscated with DPAPI => upgrade to the current level
				if (onlineAccount != null) {
					try {
						// The data is unprotected for the current user, un-XORed and reversed,
						// then re-stored through SetPassword and saved. Any failure yields null.
						onlineAccount = DRead(onlineAccount);
						if (onlineAccount != null) {
							onlineAccount = StringUtil.Reverse(XOR(onlineAccount, 187));
							SetPassword(onlineAccount);
							AppConfig.Instance.Save();
						}
					} catch {
						onlineAccount = null;
					}
				}
				return onlineAccount;
			} else if (v == 5) {
				// v=5: |v5: custom encryption + sp

				if (onlineAccount != null) {
					try {
						// Decrypted with the stored salt key, then re-stored through SetPassword
						// and saved; on failure null is returned.
						NntpEncryption cc = new NntpEncryption(saltKey);
						onlineAccount = cc.Decrypt5(onlineAccount);
						SetPassword(onlineAccount);
						AppConfig.Instance.Save();
					} catch {
						onlineAccount = null;
					}
				}
				return onlineAccount;
			} else if (v == 6) {
				// Level 6 is only decrypted and never rewritten.
				if (onlineAccount != null) {
					try {
						NntpEncryption cc = new NntpEncryption(saltKey);
						onlineAccount = cc.Decrypt6(onlineAccount);
					} catch {
						onlineAccount = null;
					}
				}
				return onlineAccount;
			}
			return null;
		}

		public virtual string GetUserSpecificEntropyData() {
			return string.Empty;
		}

		public virtual string GetUsername() {
			// Cached the same way as the password, including a cached null.
			if (isLoginUsedCached) {
				return loginUserCached;
			}
			string username = _GetUsername();
			loginUserCached = username;
			isLoginUsedCached = true;
			return username;
		}
		
		private string _GetUsername() {
			int v = AppConfig.Instance.GetInt("vu", 0);
			string username = AppConfig.Instance.GetString("login");
			string saltKey = AppConfig.Instance.GetString("su");
			// Levels below 5 hold the login as plain text. A non-null value is re-encrypted at
			// level 6 and the config is saved.
			if (v < 5) {
				// plain login => upgrade to the current level
				if (username == null) {
					return null;
				}
				SetUsername(username);
				AppConfig.Instance.Save();
    			    		
				return username;
			} else if (v == 5) {

				// 5: obscured login
				if (username == null) {
					return null;
				}
				// If decryption fails, the raw stored string is taken as the login and is then
				// rewritten at level 6.
				try {
					NntpEncryption cc = new NntpEncryption(saltKey);
					username = cc.Decrypt5(username);
				} catch (Exception e) {
					AppLog.Log(e);
					username = AppConfig.Instance.GetString("login");
				}
				SetUsername(username);
				AppConfig.Instance.Save();
    			    		
				return username;
			} else {
				// Level 6 and above are only decrypted; on failure the raw stored string is
				// returned.
				if (username != null) {
					try {
						NntpEncryption cc = new NntpEncryption(saltKey);
						username = cc.Decrypt6(username);
					} catch (Exception e) {
						AppLog.Log(e);
						username = AppConfig.Instance.GetString("login");
					}
				}
				return username;
			}
		}

		/// <summary>
		/// XORs each char with value plus its index, so value 204 at index 2 uses 206. Applying it
		/// twice with the same value restores the input. Null and empty input are returned
		/// unchanged.
		/// </summary>
		private static string XOR(string str, int value) {
			if (str == null || str.Length == 0) {
				return str;
			}
			
			int len = str.Length;
			char[] res = new char[len];
			for (int i = 0; i < len; i++) {
				res[i] = (char) (str[i] ^ (value + i));
			}
			return new string(res);
		}
		
		/// <summary>
		/// Shifts each char code down by one.
		/// </summary>
		private static string Encode(string str) {
			char[] res = new char[str.Length];
			for (int i = 0; i < str.Length; i++) {
				res[i] = (char) (str[i] - 1);
			}
			return new string(res);
		}
		
		/// <summary>
		/// Each output char is the input char minus a running offset that starts at 42 and grows by
		/// each decoded char. For example, input codes 107, 204 give 65 (107-42), then
		/// 204-(42+65)=97. The ushort cast wraps negative results.
		/// </summary>
		private static string Decode(string str) {
			char[] res = new char[str.Length];
			int add = 42;
			for(int i = 0; i < str.Length; i++) {
				int nextAdd = add;
				res[i]=(char)((ushort)(str[i] - add));
				char resi = res[i];
				add = nextAdd + resi;
			}
			return new string(res);
		}
		
		/// <summary>
		/// The cache is set first, so GetPassword returns this value without reading the config.
		/// Null is stored as level 1 and empty as level 2. Anything else goes to level 6 with a
		/// fresh salt key. If that throws or yields null, the code tries the current-user
		/// protection at level 4, then the XOR fallback at level 3. The values are only set here;
		/// saving is left to the caller.
		/// </summary>
		public virtual void SetPassword(string password) {
			passwordUserCached = password;
			isPasswordUsedCached = true;

			string data = null;
			int level = 0;
			string saltKey = null;
			if (password == null) {
				// no password
				level = 1;
				data = null;
			} else if (password.Length == 0) {
				// no login
				level = 2;
				data = String.Empty;
			} else {
				
				try {
					level = 6;
					saltKey = NntpEncryption.CreateKey();
					NntpEncryption encryption = new NntpEncryption(saltKey);
					data = encryption.Encrypt6(password);

				} catch {
					data = null;
				}

				if (data == null) {
					try {
						level = 4;
						data = DWrite(XOR(StringUtil.Reverse(password), 187));
					} catch {
						data = null;
					}
					
					if (data == null) {
						data = XOR(StringUtil.Reverse(password), 204);
						level = 3;
					}
				}
			}
			AppConfig.Instance.Set("v", level);
			AppConfig.Instance.Set("u", data);
			AppConfig.Instance.Set("sp", saltKey);
		}
		
		/// <summary>
		/// Always stores at level 6 with a new salt key under "vu", "login" and "su". There is no
		/// fallback, so an exception from the encryption reaches the caller.
		/// </summary>
		public virtual void SetUsername(string username) {
			loginUserCached = username;
			isLoginUsedCached = true;

			string data = null;
			int level = 6;
			string saltKey = NntpEncryption.CreateKey();
			NntpEncryption encryption = new NntpEncryption(saltKey);
			data = encryption.Encrypt6(username);

			AppConfig.Instance.Set("vu", level);
			AppConfig.Instance.Set("login", data);
			AppConfig.Instance.Set("su", saltKey);
		}

		/// <summary>
		/// XORs each char with 0xFF into a byte, so 0x41 becomes 0xBE. The byte[] overload reverses
		/// this, which gives a lossless round trip for the byte-valued chars DWrite produces.
		/// </summary>
		private static byte[] Convert(string str) {
			int len = str.Length;
			byte[] data = new byte[len];
			for (int i = 0; i < len; i++) {
				data[i] = (byte) (str[i] ^ 0xFF);
			}
			return data;
		}
		
		private static string Convert(byte[] data) {
			int len = data.Length;
			char[] c = new char[len];
			for(int i = 0;i < len; i++) {
				c[i] = (char) ((data[i] ^ 0xff) & 0xff);
			}
			return new string(c);
		}

		/// <summary>
		/// Encrypts with ProtectedData for the current user and keeps the bytes as a
		/// one-char-per-byte string.
		/// </summary>
		protected virtual string DWrite(string str) {
			byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(str), null, DataProtectionScope.CurrentUser);
			return Convert(data);
		}
		
		/// <summary>
		/// Inverse of DWrite; data protected under another user cannot be unprotected and throws.
		/// </summary>
		protected virtual string DRead(string str) {
			byte[] data = System.Security.Cryptography.ProtectedData.Unprotect(Convert(str), null, DataProtectionScope.CurrentUser);
			return Encoding.UTF8.GetString(data);
		}
		#endregion
	}
}
