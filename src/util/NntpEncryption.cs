using System;
using System.Security.Cryptography;
using System.Text;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;

namespace NntpApp.util {
	/// <summary>
	/// Stored credentials and the RPC login. Encrypt6/Decrypt6 use AES keyed from a salt that is
	/// kept in the config next to the value (PlatformSpecific "sp"/"su"); RsaEncode encrypts the
	/// login for the RPC server with the server's public key.
	/// </summary>
	public class NntpEncryption {
		private readonly byte[] key;

		/// <summary>
		/// The AES-256 key is the SHA-256 hash of the salt string.
		/// </summary>
		public NntpEncryption(string saltKey) {
			using (SHA256 sha = SHA256.Create()) {
				key = sha.ComputeHash(Encoding.UTF8.GetBytes(saltKey));
			}
		}

		/// <summary>
		/// A new random salt: 16 random bytes as Base64.
		/// </summary>
		public static string CreateKey() {
			byte[] salt = new byte[16];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
				rng.GetBytes(salt);
			}
			return Convert.ToBase64String(salt);
		}

		/// <summary>
		/// AES-CBC with a random IV over the UTF-8 text; the result is Base64 of IV + cipher text,
		/// so the same text gives a different value each time.
		/// </summary>
		public string Encrypt6(string plain) {
			using (Aes aes = Aes.Create()) {
				aes.Key = key;
				aes.GenerateIV();
				byte[] data = Encoding.UTF8.GetBytes(plain);
				using (ICryptoTransform enc = aes.CreateEncryptor()) {
					byte[] cipher = enc.TransformFinalBlock(data, 0, data.Length);
					byte[] result = new byte[aes.IV.Length + cipher.Length];
					Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
					Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
					return Convert.ToBase64String(result);
				}
			}
		}

		/// <summary>
		/// Inverse of Encrypt6; throws (FormatException, CryptographicException) when the value was
		/// not written by Encrypt6 with the same salt.
		/// </summary>
		public string Decrypt6(string data) {
			byte[] raw = Convert.FromBase64String(data);
			using (Aes aes = Aes.Create()) {
				aes.Key = key;
				byte[] iv = new byte[aes.BlockSize / 8];
				Buffer.BlockCopy(raw, 0, iv, 0, iv.Length);
				aes.IV = iv;
				using (ICryptoTransform dec = aes.CreateDecryptor()) {
					byte[] plain = dec.TransformFinalBlock(raw, iv.Length, raw.Length - iv.Length);
					return Encoding.UTF8.GetString(plain);
				}
			}
		}

		/// <summary>
		/// Level 5 is a format of older versions that this program never writes and cannot read.
		/// PlatformSpecific catches the exception: a level-5 password counts as not stored, a
		/// level-5 login is kept as stored.
		/// </summary>
		public string Decrypt5(string data) {
			throw new NotSupportedException("Credentials stored in the legacy format 5 cannot be read");
		}

		/// <summary>
		/// The server's key string is Base64 of the DER SubjectPublicKeyInfo of its RSA public key.
		/// </summary>
		public static AsymmetricKeyParameter StringToKey(string key) {
			return PublicKeyFactory.CreateKey(Convert.FromBase64String(key));
		}

		/// <summary>
		/// RSA with PKCS#1 v1.5 padding over the UTF-8 text, as Base64. An empty or null text (the
		/// anonymous account) gives an empty string and needs no key.
		/// </summary>
		public static string RsaEncode(string text, AsymmetricKeyParameter key) {
			if (string.IsNullOrEmpty(text)) {
				return string.Empty;
			}
			Pkcs1Encoding rsa = new Pkcs1Encoding(new RsaEngine());
			rsa.Init(true, key);
			byte[] data = Encoding.UTF8.GetBytes(text);
			return Convert.ToBase64String(rsa.ProcessBlock(data, 0, data.Length));
		}
	}
}
