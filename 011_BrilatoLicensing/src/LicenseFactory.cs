/*
 * Creates, signs, reads and finds license files that are stored as indented JSON and protected by
 * an RSA signature with SHA-256 over a fixed text built from the license fields. CreateLicense
 * returns an editable License; its Store method backs up the old file, signs with the private key
 * and writes the new one. ReadLicense fills a License from JSON, and Verify checks the signature
 * with a public key taken from a file or an embedded resource. LoadLicense searches directories,
 * newest file first, and wraps each result in a LicenseServiceImpl. If no current file is valid,
 * it falls back to old-format licenses, which an external tool converts using a throwaway key
 * pair. Read failures inside the try blocks come back as a License whose IsValid is false, not as
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using System.Linq;
using System.Reflection;

namespace Brilato.Licensing
{
	public static class LicenseFactory
	{
		/// <summary>
		/// Dates are written to JSON and to the signed text in this day-only format. Any time of
		/// day is dropped on save, so both sides agree after a round trip.
		/// </summary>
		private const String DATE_FORMAT = "yyyy-MM-dd";
		/// <summary>
		/// Search pattern for current license files in LoadLicense.
		/// </summary>
		private const String LICENSE_FILES = "*TubeScan.license";
		/// <summary>
		/// Marks directories that hold old-format licenses, which ReadOldLicense converts.
		/// </summary>
		private const String OLD_LICENSE_FILES = "*TubeScan.lic";
		/// <summary>
		/// Generates a 4096-bit RSA key pair and writes both halves as XML text, overwriting the
		/// files. The private file also carries the public values, so KeyFromText can read either
		/// file.
		/// </summary>
		public static void CreateKeys(String privKeyFile, String pubKeyFile)
		{
			var rsa = new RSACryptoServiceProvider(4096);
			string publicKeyXML = rsa.ToXmlString(false);
			string privateKeyXML = rsa.ToXmlString(true);
			File.WriteAllText(privKeyFile, privateKeyXML);
			File.WriteAllText(pubKeyFile, publicKeyXML);
		}

		/// <summary>
		/// Returns an editable license bound to licenseFile for a later Store. A non-empty existing
		/// file is loaded and unsigned for re-editing. Otherwise, a valid old service supplies
		/// customer, project, serial, its license ID, dates and features. Otherwise, a blank
		/// license is returned. Without privateKeyFile the key stays null.
		/// </summary>
		public static ILicenseCreation CreateLicense(String licenseFile, String privateKeyFile = null, ILicenseService oldLicense = null)
		{
			var key             = (privateKeyFile != null ? (RSAParameters?)LoadKey(privateKeyFile) : null);
			var lic             = new License(key, licenseFile);

			if (File.Exists(licenseFile) && new FileInfo(licenseFile).Length > 0)
			{
				// PopulateObject overlays the JSON onto the constructed object, so properties
				// missing from the file keep their defaults, including the constructor's dates.
				JsonConvert.PopulateObject(File.ReadAllText(licenseFile), lic, s_JsonSettings);

				// clear the signature and recorded time
				lic.SignedHash = new byte[0];
				lic.ModificationDate = DateTime.UtcNow;
				return lic;
			}
			else
			if (oldLicense != null && oldLicense.IsValid)
			{
				// use some data from the old license
				lic.LicenseCustomer = oldLicense.LicenseCustomer;
				// LicenseIDs starts empty here, so the set ends up holding only the old service's
				// single LicenseID.
				lic.LicenseIDs.Add(oldLicense.LicenseID);
				lic.LicenseProject = oldLicense.LicenseProject;
				lic.LicenseSystemSN = oldLicense.LicenseSystemSN;
				lic.ProductionVersion = string.Empty;
				lic.ProductionDate = oldLicense.ProductionDate;
				lic.ModificationDate = oldLicense.ModificationDate;
				// AvailableLicenses yields only entries with a real date, and AddLicense would
				// drop a MinValue date anyway.
				foreach (var t in oldLicense.AvailableLicenses)
					lic.AddLicense(t.Item1, t.Item2);
				return lic;
			}
			// Neither source exists, so this returns a fresh license with the same key and path,
			// dated now, with no features.
			return new License(key, licenseFile);
		}

		/// <summary>
		/// Reads and verifies one license file; without publicKeyFile the key comes from an
		/// embedded resource. IsValid on the result reflects Verify. A missing file, malformed
		/// JSON, an unreadable key or a missing resource lands in the catch and yields an invalid
		/// license with no path.
		/// </summary>
		public static ILicense ReadLicense(String licenseFile, String publicKeyFile = null)
		{
			try
			{
				var key         = (publicKeyFile != null ? (RSAParameters?)LoadKey(publicKeyFile) : GetKeyFromResource());
				var bytes       = File.ReadAllText(licenseFile);
				var lic         = new License(key, licenseFile);

				// Populate first, then Verify, so the signature is checked against the values just
				// read. IsValid has a private setter, which Json.NET does not set from the file.
				JsonConvert.PopulateObject(bytes, lic, s_JsonSettings);
				lic.Verify();

				return lic;
			}
			catch
			{
				return new License(new RSAParameters(), string.Empty); // broken, invalid licence
			}
		}

        /// <summary>
        /// The newest licence file in the directories that is valid for one of the serial numbers,
        /// else an old licence converted by ReadOldLicense, else an invalid service; never null.
        /// </summary>
        public static ILicenseService LoadLicense(IEnumerable<String> serialNumbers, IEnumerable<String> directories)
        {
            // Materialised once because the array is reused for every candidate and also passed to
            // ReadOldLicense.
            var sns = serialNumbers.ToArray();
            var dirs = directories.Where(Directory.Exists).Distinct().ToArray();
            // Sorted by newest last write time first, so when several files are valid for these
            // serial numbers, the most recently written one wins. Distinct drops repeated paths.
            var files = dirs.SelectMany(d => Directory.EnumerateFiles(d, LICENSE_FILES)).Distinct().OrderByDescending(File.GetLastWriteTime);
            foreach (var file in files)
            {
                // FileName is set only on this path; services from old licenses and the final
                // fallback keep the empty default.
                var service = new LicenseServiceImpl(ReadLicense(file), sns) { FileName = file };
                if (service.IsValid)
                    return service;
            }
            // Reached only when no current file is valid. Each directory containing old-format
            // files gets one conversion attempt, in the order the directories were given.
            foreach (var dir in dirs.Where(d => Directory.EnumerateFiles(d, OLD_LICENSE_FILES).Any()))
            {
                var service = new LicenseServiceImpl(ReadOldLicense(dir, sns), sns);
                if (service.IsValid)
                    return service;
            }
            // A License built with an empty key and no path never ran Verify, so its IsValid is
            // false and the service is invalid.
            return new LicenseServiceImpl(new License(new RSAParameters(), string.Empty), sns);
        }

        /// <summary>
        /// Runs an external tool that converts the old-format licenses in a directory into a
        /// new-format license signed with a fresh temporary private key, then verifies it with the
        /// matching public key. licenseIDs are passed to the tool as one comma-joined argument.
        /// </summary>
        public static ILicense ReadOldLicense(String directory, String[] licenseIDs)
        {
            // create keys
            String pubKeyFile = System.IO.Path.GetTempFileName();
            String privKeyFile = System.IO.Path.GetTempFileName();
            String licenseFile = System.IO.Path.GetTempFileName();
            try
            {
                // CreateKeys overwrites the empty temp files that GetTempFileName created.
                CreateKeys(privKeyFile, pubKeyFile);
                // now call LicenseTool that will convert the license and store it in LicenseFile - with keys stored in KeyFile
                Process proc = Run(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "LicenseTool.exe"), "/MigrateLicense /OldLicenseDir " + QuoteArg(directory) + " /KeyFile " + QuoteArg(privKeyFile) + " /LicenseFile " + QuoteArg(licenseFile) + " /LicenseIDs " + QuoteArg(String.Join(",", licenseIDs)));
                // Blocks until the tool exits; there is no timeout.
                proc.WaitForExit();
                // Only exit code 0 counts. Any other code gives an invalid license without reading
                // the output file.
                if (proc.ExitCode == 0)
                {
                    var keyBytes = LoadKey(pubKeyFile);
                    var bytes = File.ReadAllText(licenseFile);
                    var lic = new License(keyBytes, licenseFile);

                    // Same populate-then-verify order as ReadLicense, but against this call's
                    // throwaway public key, so only output signed with the matching temporary
                    // private key passes.
                    JsonConvert.PopulateObject(bytes, lic, s_JsonSettings);
                    lic.Verify();
                    return lic;
                }
                else
                {
                    return new License(new RSAParameters(), string.Empty); // broken, invalid licence
                }
            }
            catch
            {
                return new License(new RSAParameters(), string.Empty); // broken, invalid licence
            }
            finally
            {
                // Removes the key pair and the output on every path, including the early returns.
                // The returned License keeps the deleted temp path as its file.
                File.Delete(pubKeyFile);
                File.Delete(privKeyFile);
                File.Delete(licenseFile);
            }
        }

        /// <summary>
        /// Wraps a value in double quotes for a Windows command line. Embedded quotes are removed
        /// and trailing backslashes are doubled, so the closing quote is not read as escaped: a
        /// directory ending in one backslash becomes quoted text ending in two backslashes, then
        /// the quote. Null becomes an empty quoted argument.
        /// </summary>
        private static string QuoteArg(string value)
        {
            var v = (value ?? string.Empty).Replace("\"", string.Empty);
            // Counts the trailing backslashes; for example, a value ending in two gives 2.
            int trailing = v.Length - v.TrimEnd('\\').Length;
            return "\"" + v + new string('\\', trailing) + "\"";
        }

        private static Process Run(string application, string args)
        {
            // Starts the program with a hidden window and returns at once; the caller does the
            // waiting.
            var info = new ProcessStartInfo(application, args);
            info.WindowStyle = ProcessWindowStyle.Hidden;
            Process proc = new Process() { EnableRaisingEvents = true, StartInfo = info };
            proc.Start();
            return proc;
        }

		#region Helpers

		/// <summary>
		/// Shared by reading and writing, so dates use DATE_FORMAT in both directions; output is
		/// indented.
		/// </summary>
		private static readonly JsonSerializerSettings s_JsonSettings = new JsonSerializerSettings() { DateFormatString = DATE_FORMAT, Formatting = Formatting.Indented };

		/// <summary>
		/// Reads the built-in public key from a manifest resource of this assembly. If the resource
		/// is absent, the stream is null and the StreamReader constructor throws.
		/// </summary>
		private static RSAParameters GetKeyFromResource()
		{
			var ass = Assembly.GetExecutingAssembly();
			String key = "Brilato.Licensing.tsKey.public";
			using (var resStream = ass.GetManifestResourceStream(key))
			{
				using (var resReader = new StreamReader(resStream))
				{				
					return KeyFromText(resReader.ReadToEnd());
				}
			}
		}

		private static RSAParameters LoadKey(String file)
		{
			return KeyFromText(File.ReadAllText(file));
		}

		/// <summary>
		/// Imports RSA key XML and exports private parameters only when the text carried them. The
		/// same helper therefore serves the private key for Sign and the public key for Verify.
		/// </summary>
		private static RSAParameters KeyFromText(String key)
		{
			var rsa = new RSACryptoServiceProvider();
			rsa.FromXmlString(key);
			return rsa.ExportParameters(!rsa.PublicOnly);
		}

		/// <summary>
		/// License data, serialised to JSON through its public properties. The same object serves
		/// creation (AddLicense, Store) and reading (Verify, IsValid); m_Key holds whichever half
		/// of the key pair the factory loaded.
		/// </summary>
		private class License : ILicenseCreation, ILicense
		{
			/// <summary>
			/// Moves an existing file to .bak, replacing any older backup, then signs and writes.
			/// Sign must run before serialising so that the new SignedHash is in the JSON.
			/// </summary>
			public void Store()
			{
				if (File.Exists(m_LicenseFile))
				{
					var bakFile = m_LicenseFile + ".bak";
					if (File.Exists(bakFile))
						File.Delete(bakFile);
					File.Move(m_LicenseFile, bakFile);
				}
				Sign();
				string lic = JsonConvert.SerializeObject(this, s_JsonSettings);
				File.WriteAllText(m_LicenseFile, lic);
			}

			/// <summary>
			/// Both dates start at the current UTC time; PopulateObject overwrites them when the
			/// JSON has them.
			/// </summary>
			public License(RSAParameters? key, string licenseFile)
			{
				m_Key = key;
				m_LicenseFile = licenseFile;
				ModificationDate = ProductionDate = DateTime.UtcNow;
			}

			/// <summary>
			/// LicenseVersion is part of the signed text, so changing it in a file breaks the
			/// signature.
			/// </summary>
			public int LicenseVersion { get; set; } = 1;			
			public string ProductionVersion { get; set; } = string.Empty;
			public DateTime ModificationDate { get; set; }
			public DateTime ProductionDate { get; set; }
			public string LicenseCustomer { get; set; } = string.Empty;
			public HashSet<string> LicenseIDs { get; set; } = new HashSet<string>();
			public string LicenseProject { get; set; } = string.Empty;
			public string LicenseSystemSN { get; set; } = string.Empty;
			/// <summary>
			/// Written as base64 by Json.NET and left out of the signed text.
			/// </summary>
			public byte[] SignedHash { get; set; } = new byte[0];
			public Dictionary<Licenses, DateTime> Licenses { get; set; } = new Dictionary<Licenses, DateTime>();

			/// <summary>
			/// An absent feature reads as DateTime.MinValue, the same value AddLicense treats as
			/// removal.
			/// </summary>
			public DateTime this[Licenses lic] 
			{ 
				get 
				{
					if (this.Licenses.TryGetValue(lic, out var date))
						return date;
					else
						return DateTime.MinValue; 
				} 
			}

			public bool IsValid { get; private set; }
			/// <summary>
			/// Json.NET calls ShouldSerialize methods by name; returning false keeps IsValid out of
			/// the file, so validity comes only from Verify.
			/// </summary>
			public bool ShouldSerializeIsValid() { return false; }

			IEnumerable<Licenses> ILicenseCreation.Licenses
			{
				// Lists only features with a real date, skipping MinValue entries that a file
				// could still contain.
				get { return from x in Licenses.Keys where Licenses[x] != DateTime.MinValue select x; }
			}

			/// <summary>
			/// Signs the canonical text with SHA-256 and the loaded key. A cryptographic error is
			/// written to the console and leaves SignedHash null, which Store then writes.
			/// </summary>
			private void Sign()
			{
				try
				{
					var csp = new RSACryptoServiceProvider();
					csp.ImportParameters(m_Key.Value);
					SignedHash = csp.SignData(GetData(), SHA256.Create());
				}
				catch (CryptographicException e)
				{
					Console.WriteLine(e.Message);
					SignedHash = null;
				}
			}

			/// <summary>
			/// Recomputes the canonical text from the current values and checks SignedHash against
			/// it, so any edited signed field or feature entry turns IsValid false. A cryptographic
			/// error also gives false.
			/// </summary>
			public void Verify()
			{
				try
				{
					var csp = new RSACryptoServiceProvider();
					csp.ImportParameters(m_Key.Value);
					IsValid = csp.VerifyData(GetData(), SHA256.Create(), SignedHash);
				}
				catch (CryptographicException e)
				{
					Console.WriteLine(e.Message);
					IsValid = false;
				}
			}

			public void ClearLicenses()
			{
				Licenses.Clear();
			}

			/// <summary>
			/// A MinValue date means no license: it removes the entry instead of storing it, which
			/// keeps MinValue dates out of the table through this method.
			/// </summary>
			public void AddLicense(Licenses lic, DateTime validTill)
			{
				if (validTill == DateTime.MinValue)
					Licenses.Remove(lic);
				else
					Licenses[lic] = validTill;
			}
			public void RemoveLicense(Licenses lic)
			{
				Licenses.Remove(lic);
			}

			/// <summary>
			/// Builds the text that is signed. It starts with fixed header fields in a set order
			/// and a separator line. Then come the license IDs, lowercased, trimmed and sorted, and
			/// another separator. Last come the features, sorted by enum value and named by
			/// ToString. Each line is "key: value", e.g. "LicenseVersion: 1". The case and
			/// surrounding spaces of an ID do not affect the signature. Dates give only the day,
			/// matching what the JSON keeps, so a ModificationDate set to now still verifies after
			/// a save and reload.
			/// </summary>
			private byte[] GetData()
			{
				string separator = "------------------";
				var sb = new StringBuilder();
				sb.AppendLine(GetValue(nameof(LicenseVersion)));
				sb.AppendLine(GetValue(nameof(ModificationDate)));
				sb.AppendLine(GetValue(nameof(ProductionDate)));
				sb.AppendLine(GetValue(nameof(ProductionVersion)));
				sb.AppendLine(GetValue(nameof(LicenseCustomer)));
				sb.AppendLine(GetValue(nameof(LicenseProject)));
				sb.AppendLine(GetValue(nameof(LicenseSystemSN)));
				sb.AppendLine(separator);
				foreach (var y in LicenseIDs.OrderBy(x => x.ToLower().Trim()))
					sb.AppendLine(GetValue("LicenseID", y.ToLower().Trim()));
				sb.AppendLine(separator);

				foreach (var x in Licenses.Keys.OrderBy(x => x))
					sb.AppendLine(GetValue(x.ToString(), Licenses[x]));

				return Encoding.UTF8.GetBytes(sb.ToString());
			}

			private String GetValue(String property)
			{
				// Looks the property up by name on the runtime type, so each name passed in must
				// be a public property of License.
				object obj = GetType().GetProperty(property).GetValue(this);
				return GetValue(property, obj);
			}

			/// <summary>
			/// DateTime values are formatted with DATE_FORMAT; any other value uses ToString,
			/// trimmed, and null gives an empty value.
			/// </summary>
			private static String GetValue(String key, object value)
			{
				String val;
				if (value is DateTime)
					val = ((DateTime)value).ToString(DATE_FORMAT);
				else
					val = (value?.ToString().Trim()) ?? string.Empty;

				return key + ": " + val;
			}

			/// <summary>
			/// Target path for Store; empty for licenses that failed to load.
			/// </summary>
			String m_LicenseFile;
			/// <summary>
			/// Null when CreateLicense got no key file; Sign and Verify read its Value.
			/// </summary>
			RSAParameters? m_Key;
		}

		#endregion
	}
}
