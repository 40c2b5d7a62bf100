/*
 * Checks how account credentials are encoded. An Account encrypts its password with an RSA public
 * key given as base64 DER SubjectPublicKeyInfo. The anonymous account sends an empty login.
 * PlatformSpecificLinux stores the username and password in AppConfig in a form it can read back.
 */
using System;
using System.IO;
using System.Text;
using NntpApp.nntp;
using NntpApp.util;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace NntpApp.Tests
{
	public class NntpEncryptionTests
	{
		[Fact]
		public void AccountLoginDecryptsWithServerPrivateKey()
		{
			RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
			gen.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
			AsymmetricCipherKeyPair pair = gen.GenerateKeyPair();
			// The public key goes to Account in the same base64 DER form the test builds here.
			string publicKey = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded());

			Account account = new Account("sample", "sample-pass", publicKey);

			// PKCS#1 v1.5 decryption with the private key must give back the UTF-8 password, which
			// proves PasswordEncoded is base64 RSA ciphertext under the given key.
			Pkcs1Encoding rsa = new Pkcs1Encoding(new RsaEngine());
			rsa.Init(false, pair.Private);
			byte[] data = Convert.FromBase64String(account.PasswordEncoded);
			Assert.Equal("sample-pass", Encoding.UTF8.GetString(rsa.ProcessBlock(data, 0, data.Length)));
		}

		[Fact]
		public void AnonymousAccountSendsEmptyLogin()
		{
			Assert.Equal(string.Empty, Account.EmptyAccount.LoginEncoded);
		}

		[Fact]
		public void StoredCredentialsRoundTripThroughConfig()
		{
			TestEnv.Init();

			// SetUsername and SetPassword write through to the global AppConfig.
			PlatformSpecific writer = new PlatformSpecificLinux();
			writer.SetUsername("sample");
			writer.SetPassword("sample-pass");
			// Config key "v" reads 6 after the writes.
			Assert.Equal(6, AppConfig.Instance.GetInt("v", 0));
			// Neither the "login" nor the "u" entry holds the plain text.
			Assert.NotEqual("sample", AppConfig.Instance.GetString("login"));
			Assert.NotEqual("sample-pass", AppConfig.Instance.GetString("u"));

			// A fresh instance has nothing cached, so it decrypts what the config holds.
			PlatformSpecific reader = new PlatformSpecificLinux();
			// The values come back only by decoding the config entries.
			Assert.Equal("sample", reader.GetUsername());
			Assert.Equal("sample-pass", reader.GetPassword());
		}
	}
}
