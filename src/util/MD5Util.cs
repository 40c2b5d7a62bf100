using System.Security.Cryptography;
using System.Text;

namespace NntpApp.util
{
	/// <summary>
	/// MD5 as 32 lower-case hex digits; text is hashed as UTF-8.
	/// </summary>
	public static class MD5Util
	{
		public static string GetMD5String(string text)
		{
			return GetMD5String(Encoding.UTF8.GetBytes(text));
		}

		public static string GetMD5String(byte[] data)
		{
			byte[] hash;
			using (MD5 md5 = MD5.Create())
				hash = md5.ComputeHash(data);
			StringBuilder sb = new StringBuilder(hash.Length * 2);
			foreach (byte b in hash)
				sb.Append(b.ToString("x2"));
			return sb.ToString();
		}
	}
}
