/*
 * Hashes text with SHA-512 into a hex string and holds a shared cancellation marker constant.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TransferClientLib
{
	public class EncryptionHelper
	{
		public static string SHA_512(string originalText)
		{
			// The text is fixed to UTF-8, so equal strings always give the same digest.
			byte[] authByteArray = Encoding.UTF8.GetBytes(originalText);
			byte[] EncryAuth_sha512;
			using (SHA512 sha512 = SHA512.Create())
			{
				EncryAuth_sha512 = sha512.ComputeHash(authByteArray);
			}
			// The 64-byte digest becomes 128 lowercase hex characters once BitConverter's hyphens
			// are removed.
			return BitConverter.ToString(EncryAuth_sha512).Replace("-", "").ToLower();
		}
	}
	public class ServiceHelper
	{
		public const string CANCEL_FLAG = "~+^CANCELED^+~";
	}
}
