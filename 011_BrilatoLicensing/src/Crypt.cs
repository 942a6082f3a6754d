/*
 * Symmetric Rijndael encryption and decryption of whole byte arrays with PKCS7 padding, keyed by a
 * short string. The public overloads turn the string into a 16-byte ASCII key with GetKey, add the
 * fixed 16-byte IV from GetVec and pass both to the private overloads. Those stream the data
 * through a CryptoStream into memory, so encrypting and then decrypting with the same string gives
 * back the original bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Security;
namespace Brilato.Licensing
{
	[DebuggerStepThrough]
	[DebuggerNonUserCode]
	[SecurityCritical]
	public class Crypt
	{
		[DebuggerStepThrough]
		[DebuggerNonUserCode]
		[DebuggerHidden]
		[DebuggerStepperBoundary]
		[SecurityCritical]
		public static byte[] DecryptBytesFromBytes(byte[] aCipherData, string key)
		{
			return Crypt.DecryptBytesFromBytes(aCipherData, Crypt.GetKey(key), Crypt.GetVec());
		}

		[DebuggerStepThrough]
		[DebuggerNonUserCode]
		[DebuggerHidden]
		[DebuggerStepperBoundary]
		[SecurityCritical]
		public static byte[] EncryptBytesToBytes(byte[] aCipherData, string key)
		{
			return Crypt.EncryptBytesToBytes(aCipherData, Crypt.GetKey(key), Crypt.GetVec());
		}

		[DebuggerStepThrough]
		[DebuggerNonUserCode]
		[DebuggerHidden]
		[DebuggerStepperBoundary]
		[SecurityCritical]
		private static byte[] DecryptBytesFromBytes(byte[] aCipherData, byte[] aKey, byte[] aIV)
		{
			if (aCipherData == null || aCipherData.Length == 0)
			{
				// Empty input is rejected with the same exception as null, so a zero-length file
				// can never be decrypted.
				throw new ArgumentNullException("cipherText");
			}
			if (aKey == null || aKey.Length == 0)
			{
				throw new ArgumentNullException("Key");
			}
			using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
			{
				rijndaelManaged.Key = aKey;
				rijndaelManaged.IV = aIV;
				rijndaelManaged.Padding = PaddingMode.PKCS7;
				ICryptoTransform transform = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);
				using (MemoryStream cipherStream = new MemoryStream(aCipherData))
				{
					using (CryptoStream cryptoStream = new CryptoStream(cipherStream, transform, CryptoStreamMode.Read))
					{
						using (new StreamReader(cryptoStream))
						{
							using (MemoryStream memoryStream = new MemoryStream())
							{
								// Reading through the decrypting stream strips the PKCS7 padding
								// at the end; a wrong key usually surfaces here as a
								// CryptographicException from the padding check, and callers treat
								// that as a failed attempt.
								cryptoStream.CopyTo(memoryStream);
								return memoryStream.ToArray();
							}
						}
					}
				}
			}
		}

		[DebuggerStepThrough]
		[DebuggerNonUserCode]
		[DebuggerHidden]
		[DebuggerStepperBoundary]
		[SecurityCritical]
		private static byte[] EncryptBytesToBytes(byte[] aPlainData, byte[] aKey, byte[] aIV)
		{
			if (aPlainData == null || aPlainData.Length == 0)
			{
				throw new ArgumentNullException("plainText");
			}
			if (aKey == null || aKey.Length == 0)
			{
				throw new ArgumentNullException("Key");
			}
			byte[] result;
			using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
			{
				rijndaelManaged.Key = aKey;
				rijndaelManaged.IV = aIV;
				rijndaelManaged.Padding = PaddingMode.PKCS7;
				ICryptoTransform transform = rijndaelManaged.CreateEncryptor(rijndaelManaged.Key, rijndaelManaged.IV);
				using (MemoryStream memoryStream = new MemoryStream())
				{
					using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
					{
						cryptoStream.Write(aPlainData, 0, aPlainData.Length);
						cryptoStream.Flush();
						// Closing the CryptoStream writes the final padded block, which ToArray
						// needs. Output grows to the next multiple of 16 bytes, so 20 plain bytes
						// give 32, and 16 also give 32.
						cryptoStream.Close();
					}
					memoryStream.Flush();
					result = memoryStream.ToArray();
				}
			}
			return result;
		}

		[DebuggerStepThrough]
		[DebuggerNonUserCode]
		[DebuggerHidden]
		[DebuggerStepperBoundary]
		[SecurityCritical]
		private static byte[] GetKey(string key)
		{
			// Left-pads the string with '0' characters to exactly 16, e.g. "AB12" becomes
			// "000000000000AB12", giving a 128-bit key; a string longer than 16 characters makes
			// Substring throw ArgumentOutOfRangeException.
			string s = "0000000000000000".Substring(key.Length) + key;
			var result = Encoding.ASCII.GetBytes(s);

			return result;
		}

		[DebuggerStepThrough]
		[DebuggerNonUserCode]
		[DebuggerHidden]
		[DebuggerStepperBoundary]
		[SecurityCritical]
		private static byte[] GetVec()
		{
			// UTF-16 takes two bytes per character, so eight characters yield the 16 bytes the IV
			// needs.
			return Encoding.Unicode.GetBytes("TESTVECT");
		}

		private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
	}
}
