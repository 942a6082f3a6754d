/*
 * Finds license files, works out which identifier decrypts one of them, and keeps the resulting
 * feature-protection object and that identifier in static properties for the rest of the process.
 * InstallLicense tries camera serial numbers first, then hardware-derived system and CPU codes.
 * Each code is tried against every candidate file, newest first, and the first success wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NLog;
using TubeScanProtection;

namespace Brilato.Licensing
{
	using AuxiliaryFunctions.CommandLineParser;

	internal static class tsLicense
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		internal static nqIFeatureProtection FeatureProtection { get; private set; } = null;

		public static string InstallationCode { get; private set; } = null;

		/// <summary>
		/// Where the license is expected, if not defined else with option /licdir.
		/// </summary>
		public static readonly string LicenseDir = GetLicenseDir();

		public static bool InstallLicense(string[] aCamerasSN)
		{
			// License should not be installed twice.
			if (FeatureProtection != null)
			{
				// Once a license has been loaded, later calls keep it and skip the search.
				return true;
			}
			if ((from l in GetLicenseFiles() select l).Any() == false)
			{
				logger.Warn("No license file found in directories {0} and {1}!", LicenseDir, AuxiliaryFunctions.IO.nqDirectory.pathProg);
				return false;
			}

			// This is the only interface to tubeAnalyst service functionality (ut1)
			if (!InstallInterfaceWithCameraSerialNumber(aCamerasSN))
			{
				// If every hardware code fails, the exception from the last attempt leaves
				// InstallLicense.
				InstallInterfaceWithProcessorID();
			}

			// Feature Protection loaded?
			if (FeatureProtection != null)
			{
				logger.Info("Successfully loaded license file '{0}' for license id '{1}'",
					FeatureProtection.FileWithPath, InstallationCode);
				return true;
			}

			return false;
		}

		private static bool InstallInterfaceWithCameraSerialNumber(string[] aCamerasSN)
		{
			if (aCamerasSN != null)
			{
				foreach (var camera in aCamerasSN)
				{
					try
					{
						logger.Info("Try loading license for camera {0}", camera);

						// Throws when no file decrypts with this serial; the catch below then
						// moves on to the next camera. An empty array ends with the warning and
						// false.
						InstallProtectedInterface(camera);

						return true;
					}
					catch { }
				}
				logger.Warn("No valid license file for a camera serial number found. Trying with SystemID/CpuCode");
			}

			return false;
		}

		private static void InstallInterfaceWithProcessorID()
		{
			// if sim, use serial number from command line for license
			// else, try first with short SystemID, then with long SystemID
			try
			{
				// Any exception here, including one from the argument lookup, drops into the
				// fallback chain: SystemIDLong, then CpuCode, then CpuCodeSlow.
				if (Arguments.Instance["usesim"].IsSet && Arguments.Instance["simser"].IsSet)
				{
					logger.Info("Try loading simulation license for {0}", Arguments.Instance["simser"].Values[0]);
					InstallProtectedInterface(Arguments.Instance["simser"].Values[0]);
				}
				else
				{
					logger.Info("Try loading license for SystemID {0}", nqCpuID.SystemID);

					InstallProtectedInterface(nqCpuID.SystemID);
				}
			}
			catch
			{
				// Try old hardware ids for compatibility
				try
				{
					logger.Info("Try loading license for SystemIDLong {0}", nqCpuID.SystemIDLong);

					InstallProtectedInterface(nqCpuID.SystemIDLong);
				}
				catch
				{
					try
					{
						logger.Info("Try loading license for CpuCode {0}", nqCpuID.CpuCode);

						InstallProtectedInterface(nqCpuID.CpuCode);
					}
					catch
					{
						string codeSlow = nqCpuID.CpuCodeSlow;
						// The slow code is tried only when it differs from CpuCode, because that
						// same code was just rejected; otherwise the CpuCode failure is rethrown.
						if (codeSlow != nqCpuID.CpuCode)
						{
							logger.Info("Try loading license for SlowCpuCode {0}", codeSlow);

							InstallProtectedInterface(codeSlow);
						}
						else
						{
							// Give it up.
							throw;
						}
					}
				}
			}
		}

		private static void InstallProtectedInterface(string code)
		{
			// On error exception is thrown
			foreach (string licFile in GetLicenseFiles())
			{
				try
				{
					// Might throw an exception.
					FeatureProtection = nqProtectedInterface.InstallProtectedInterfaceFrom(licFile, code);
					// InstallationCode is set only after the file has loaded, so it always matches
					// FeatureProtection.
					InstallationCode = code;
					return;
				}
				catch (Exception ex)
				{
					logger.Info(ex, "Couldn't load license file {0} with LicenseID '{1}'", licFile, code);
				}
			}
			// Reached when the file list is empty or every file failed with this code.
			throw new Exception("No valid license file found");
		}

		/// <summary>
		/// Returns the directory of the entry assembly.
		/// </summary>
		/// <returns>Path to the entry assembly's directory.</returns>
		private static string GetLicenseDir()
		{
			string codeBase = Assembly.GetEntryAssembly().CodeBase;
			UriBuilder uri = new UriBuilder(codeBase);
			// CodeBase is a URI, so its path is unescaped (for example %20 back to a space) before
			// the directory part is taken.
			string path = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
			return path;
		}

		private static IEnumerable<string> GetLicenseFiles()
		{
			IEnumerable<string> licenses = Directory.EnumerateFiles(LicenseDir, "*TubeScan.lic", SearchOption.TopDirectoryOnly);
			if (Directory.Exists(AuxiliaryFunctions.IO.nqDirectory.pathProg))
			{
				licenses = licenses.Union(
					Directory.EnumerateFiles(AuxiliaryFunctions.IO.nqDirectory.pathProg, "*TubeScan.lic", SearchOption.TopDirectoryOnly));
			}
			// GetDirectoryName of the current directory yields its parent, e.g. C:\App\bin gives
			// C:\App.
			string executingPath = Path.GetDirectoryName(Environment.CurrentDirectory);
			if (Directory.Exists(executingPath))
			{
				licenses = licenses.Union(
					Directory.EnumerateFiles(executingPath, "*TubeScan.lic", SearchOption.TopDirectoryOnly));
			}
			// Union drops paths found in more than one directory. Ordering by last write time puts
			// the newest license first, so it is tried first.
			return licenses.OrderByDescending(x => File.GetLastWriteTime(x));
		}
	}
}
