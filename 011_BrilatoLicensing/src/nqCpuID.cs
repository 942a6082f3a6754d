using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using NLog;

namespace Brilato.Licensing
{
	/// <summary>
	/// Hardware-derived codes used as license keys. Every public value is 16 uppercase hex
	/// characters.
	/// </summary>
	public static class nqCpuID
	{
		private static string cpuIDSlow = null;

		private static string systemID = null;

		private static string cpuIDFast = null;

		private static Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Reads the processor ID.
		/// </summary>
		/// <returns>Processor id</returns>
		public static string CpuIDFast
		{
			get
			{
				if (cpuIDFast == null)
				{
					cpuIDFast = GetCPUIdFast();
				}
				return cpuIDFast;
			}
		}

		public static string SystemID
		{
			get
			{
				if (systemID == null)
				{
					systemID = GetSystemID(false);
				}
				return systemID;
			}
		}

		/// <summary>
		/// Not cached, so every read queries the motherboard again.
		/// </summary>
		public static string SystemIDLong
		{
			get
			{
				return GetSystemID(true);
			}
		}

		/// <summary>
		/// Reads the processor ID, fast and AV safe method. This method retrieves the processor type and stepping
		/// and not a serial number.
		/// The result is hashed together with a passphrase.
		/// </summary>
		/// <returns>Encrypted processor id</returns>
		public static string CpuCode
		{
			get
			{
				return GetCpuCode(CpuIDFast);
			}
		}

		/// <summary>
		/// Reads the CPU ID, slow and not AV safe method. This method retrieves the ID from the CPU itself,
		/// but CryptoApi might be really slow.
		/// </summary>
		private static string CpuIDSlow
		{
			get
			{
				if (cpuIDSlow == null)
				{
					cpuIDSlow = GetCPUIdSlow();
				}
				return cpuIDSlow;
			}
		}

		/// <summary>
		/// Reads the processor ID, slow and not AV safe method.
		/// The result is hashed together with a passphrase.
		/// </summary>
		/// <returns>Encrypted processor id</returns>
		public static string CpuCodeSlow
		{
			get
			{
				return GetCpuCode(CpuIDSlow);
			}
		}

		private static string GetCpuCode(string cpuInfo)
		{
			using (SHA1 hash = SHA1.Create())
			{
				// Both strings are 8 characters long, giving 16 UTF-16 bytes each for the 128-bit
				// key and the IV.
				byte[] b = EncryptStringToBytes(cpuInfo, "<CPUKEY>", "CPUCODE?").Reverse().ToArray();
				// SHA-1 yields 20 bytes. Reversing and taking 8 keeps its last 8 bytes in reverse
				// order, which gives 16 hex characters.
				byte[] a = hash.ComputeHash(b).Reverse().Take(8).ToArray();

				string tempId = ByteArrayToString(a);

				return tempId;
			}
		}

		/// <summary>
		/// Reads the CPU ID, slow and not AV safe method. This method retrieves the ID from the CPU itself,
		/// but CryptoApi might be really slow.
		/// </summary>
		private static string GetCPUIdSlow()
		{
			string cpuID = string.Empty;
			ManagementClass managementClass = new ManagementClass("Win32_Processor");
			ManagementObjectCollection moc = managementClass.GetInstances();

			foreach (ManagementObject mo in moc)
			{
				// Only the first processor reported is used.
				if (cpuID == string.Empty)
				{
					cpuID = mo.Properties["ProcessorId"].Value.ToString();
				}
			}

			// The ID is capped at 16 characters. An empty ID, when no processor is reported, makes
			// the encryption in GetCpuCode throw, since empty input is rejected there.
			int idLen = cpuID.Length > 16 ? 16 : cpuID.Length;
			cpuID = cpuID.Substring(0, idLen);

			return cpuID;
		}

		/// <summary>
		/// Reads the processor ID, fast method This method retrieves the processor type and stepping
		/// and not a serial number.
		/// </summary>
		/// <returns></returns>
		private static string GetCPUIdFast()
		{
			// After reversing, bytes 0-3 and 12-15 are copied, so the returned array must hold at
			// least 16 bytes.
			byte[] raw = FastCpuID.Invoke(1).Reverse().ToArray();

			byte[] id = new byte[8];
			for (int i = 0; i < 4; ++i)
			{
				id[i] = raw[i];
			}

			for (int i = 4; i < 8; ++i)
			{
				id[i] = raw[i + 8];
			}

			string bIdToString = BitConverter.ToString(id).Replace("-", "");
			return bIdToString;
		}

		private static string GetSystemID(bool @long = false)
		{
			SHA256 hash = SHA256.Create();

			byte[] b = FastCpuID.Invoke(0);
			hash.TransformBlock(b, 0, b.Length, b, 0);

			// The mask clears bits 14-15 and 28-31 of the first four bytes before they are hashed.
			uint shake = BitConverter.ToUInt32(FastCpuID.Invoke(1), 0) & 0x0FFF3FFF;
			b = BitConverter.GetBytes(shake);
			hash.TransformBlock(b, 0, 4, b, 0);

			// Changing what is hashed, or the order it is hashed in, changes every existing
			// SystemID and the license files keyed by it.
			HashMotherboardID(hash, @long);

			b = new byte[0];
			hash.TransformFinalBlock(b, 0, 0);
			b = hash.Hash;

			// create key by byte-xoring bytes 9-n over the 8 first key bytes
			for (int i = 8; i < b.Length; ++i)
			{
				b[i % 8] ^= b[i];
			}
			// SHA-256 gives 32 bytes; bytes 8-31 are folded into the first 8, which yield 16 hex
			// characters.
			return BitConverter.ToString(b, 0, 8).Replace("-", "");
		}

		private static void HashMotherboardID(HashAlgorithm hash, bool @long)
		{
			List<string> entries = new List<string>();
			try
			{
				// Query failures are swallowed, which leaves the hash built from the CPU data
				// alone.
				ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT SerialNumber,Manufacturer,PartNumber,Model,Version,Product FROM Win32_BaseBoard");
				ManagementObjectCollection o = s.Get();

				foreach (ManagementObject mo in o)
				{
					AddValue(entries, mo, "SerialNumber");
					AddValue(entries, mo, "Manufacturer");
					if (@long)
					{
						AddValue(entries, mo, "PartNumber");
						AddValue(entries, mo, "Model");
						AddValue(entries, mo, "Version");
						AddValue(entries, mo, "Product");
					}
				}
			}
			catch { }
			// Sorting makes the hash independent of the order in which WMI returns the values.
			entries.Sort();

			foreach (string s in entries)
			{
				byte[] b = Encoding.ASCII.GetBytes(s);

				hash.TransformBlock(b, 0, b.Length, b, 0);
			}
		}

		private static void AddValue(List<string> entries, ManagementObject mo, string name)
		{
			try
			{
				// Missing or null properties are skipped rather than hashed as empty strings.
				string value = mo[name]?.ToString();
				if (value != null)
				{
					entries.Add(value);
				}
			}
			catch { }
		}

		private static byte[] EncryptStringToBytes(string aText, string aKey, string aIV)
		{
			byte[] src = Encoding.Unicode.GetBytes(aText);
			byte[] key = Encoding.Unicode.GetBytes(aKey);
			byte[] iv = Encoding.Unicode.GetBytes(aIV);

			return EncryptBytesToBytes(src, key, iv);
		}

		private static byte[] EncryptBytesToBytes(byte[] aPlainData, byte[] aKey, byte[] aIV)
		{
			if (aPlainData == null || aPlainData.Length <= 0)
			{
				throw new ArgumentNullException("plainText");
			}
			if (aKey == null || aKey.Length <= 0)
			{
				throw new ArgumentNullException("Key");
			}

			using (RijndaelManaged aesAlg = new RijndaelManaged())
			{
				aesAlg.Key = aKey;
				aesAlg.IV = aIV;
				aesAlg.Padding = PaddingMode.PKCS7;

				ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

				using (MemoryStream msEncrypt = new MemoryStream())
				using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
				{
					csEncrypt.Write(aPlainData, 0, aPlainData.Length);
					csEncrypt.Flush();
					csEncrypt.Close();

					msEncrypt.Flush();

					return msEncrypt.ToArray();
				}
			}
		}

		private static string ByteArrayToString(byte[] aBytes)
		{
			StringBuilder result = new StringBuilder();
			foreach (byte b in aBytes)
			{
				result.Append(b.ToString("X2"));
			}
			return result.ToString();
		}
	}
}
