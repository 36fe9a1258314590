/*
 * Logs to the console with a millisecond timestamp. Commands travel as one RSA block in a
 * ValueSet's "Command" entry, encrypted with the receiver's public key and decrypted with its
 * private key.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

using MIRIVO.Cross.Logging;

using Windows.Foundation.Collections;

namespace MIRIVO.Bg.CommonLib
{
	public static class BgLoggingHelper
	{
		public static void Log(string message, LoggingLevel level) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
	}

	// A command is "key\nvalue", RSA-encrypted with OAEP; keys are RSA XML strings.
	public static class CryptographyHelper
	{
		public static ValueSet EncryptCommand(string key, string value, string publicKey)
		{
			using RSA rsa = RSA.Create();
			rsa.FromXmlString(publicKey);
			// Key and value must fit in one OAEP SHA-256 block, which is 190 UTF-8 bytes for a
			// 2048-bit key (256 − 64 − 2); longer input throws.
			byte[] command = Encoding.UTF8.GetBytes(key + "\n" + value);
			return new ValueSet { ["Command"] = rsa.Encrypt(command, RSAEncryptionPadding.OaepSHA256) };
		}

		public static KeyValuePair<string, string> DecryptCommand(ValueSet message, string privateKey)
		{
			using RSA rsa = RSA.Create();
			rsa.FromXmlString(privateKey);
			string[] command = Encoding.UTF8.GetString(rsa.Decrypt((byte[])message["Command"], RSAEncryptionPadding.OaepSHA256)).Split('\n', 2);
			// command[1] exists because EncryptCommand always inserts the newline; any later
			// newlines stay in the value.
			return new KeyValuePair<string, string>(command[0], command[1]);
		}
	}
}
