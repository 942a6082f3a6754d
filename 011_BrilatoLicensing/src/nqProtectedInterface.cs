/*
 * Decrypts a license file into assembly bytes, using a serial or hardware code as the key, and
 * loads them into the current AppDomain. It then builds the feature-protection object through a
 * static CreateInstance method found by reflection. Any failure along the way surfaces as an
 * exception, which is how a caller learns that the code did not fit the file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using NLog;
using TubeScanProtection;

namespace Brilato.Licensing
{
	[System.Diagnostics.DebuggerStepThrough]
	[System.Diagnostics.DebuggerNonUserCode]
	[SecurityCritical]
	public class nqProtectedInterface
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		[System.Diagnostics.DebuggerNonUserCode]
		[System.Diagnostics.DebuggerHidden]
		[System.Diagnostics.DebuggerStepThrough]
		[System.Diagnostics.DebuggerStepperBoundary]
		[System.Security.SecurityCritical]
		private static Byte[] DecryptAssemblyBytes(String aPath, String sn)
		{
			Byte[] assBytes;
			using (var s = new FileStream(aPath, FileMode.Open))
			{
				assBytes = new byte[s.Length];
				s.Read(assBytes, 0, assBytes.Length);
				s.Close();
			}

			var x = Crypt.DecryptBytesFromBytes(assBytes, sn);

			return x;
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.Diagnostics.DebuggerHidden]
		[System.Diagnostics.DebuggerStepThrough]
		[System.Diagnostics.DebuggerStepperBoundary]
		[System.Security.SecurityCritical]
		public static nqIFeatureProtection InstallProtectedInterfaceFrom(
			String aAssemblyPath, String aSN,
			string aTamperFile = null, String aClassName = null)
		{
			// Get byte array file
			Byte[] assBytes = DecryptAssemblyBytes(aAssemblyPath, aSN);

			// Load assembly
			Assembly ledAssembly = AppDomain.CurrentDomain.Load(assBytes);

			// get class
			String typeName = String.IsNullOrWhiteSpace(aClassName) ?
				"nqFeatureProtection" : aClassName;

			// The type is looked up in the namespace of nqIFeatureProtection, by default under the
			// name nqFeatureProtection; GetType returns null rather than throwing when the type is
			// absent.
			Type licType = ledAssembly.GetType(
			String.Format("{0}.{1}", typeof(nqIFeatureProtection).Namespace, typeName),
			false);

			// get static method "CreateInstance"
			const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
			MethodInfo methodCreate = licType.GetMethod("CreateInstance", flags);
			Object licInstance = null;
			try
			{
				licInstance = methodCreate.Invoke(null, new object[] { aTamperFile });
			}
			catch
			{
				// Retries once with a tamper path beside the license file, e.g. "ABTubeScan.lic"
				// becomes "ABTubeScan.li1"; an exception from this second call propagates.
				aTamperFile = aAssemblyPath.Replace(".lic", ".li1");
				licInstance = methodCreate.Invoke(null, new object[] { aTamperFile });
			}

			// return result casted to interface
			var result = licInstance as nqIFeatureProtection;

			// Recording the source path lets the caller report which file was loaded.
			result.FileWithPath = aAssemblyPath;

			return result;
		}
	}
}
