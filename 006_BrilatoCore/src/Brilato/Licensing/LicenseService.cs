/*
 * Registers itself with the service registry on construction. Initialize then gathers identifiers
 * and search directories and hands them to LicenseFactory.LoadLicense. The identifiers are the
 * camera serial numbers from the serial-number service, the machine's system ID and an optional
 * simulator serial. Every query member forwards to the loaded license, so they work only after an
 * Initialize call that found the serial-number service.
 */
using System.IO;
using System.Collections.Generic;
using JalbeNix.ServiceRegistry;
using TubeContracts.Infrastructure;
using AuxiliaryFunctions;
using AuxiliaryFunctions.IO;

using System;

namespace Brilato.Licensing
{
    public class LicenseService : IInitializableService, ILicenseService
    {
        bool m_initialized;
        ILicenseService m_Licenses;

        public LicenseService()
        {
            this.Register();
        }

        public void Initialize()
        {
            // If the serial-number service is absent, m_initialized stays false and nothing is
            // loaded, so a later call tries again.
            if (m_initialized) return;

            var simSer = SimSer;
            var service = this.GetRegistry()[ServiceType.SerialNumbers] as ISerialNumberService;

            IEnumerable<string> GetLicenseDirectories()
            {
                List<string> dirs = new List<string> { Directories.PathProg, Directories.PathAssembly };
                var curr_asm_top = Directories.PathAssembly;
                // Walks up from the assembly directory and adds each parent while its path is
                // longer than three characters, which stops short of a drive root. For
                // C:\app\bin\x86 it adds C:\app\bin and C:\app, then C:\ (length 3) ends the loop.
                while ((curr_asm_top = Path.GetDirectoryName(curr_asm_top)).Length > 3)
                {
                    dirs.Add(curr_asm_top);
                }
                return dirs;
            }

            var licenseDirectories = GetLicenseDirectories();

            if (service != null)
            {
                var sns = new List<string>(service.CameraSerialNumbers);

                sns.Add(nqCpuID.SystemID);

                if (simSer != null) sns.Add(simSer);

                m_Licenses = LicenseFactory.LoadLicense(sns, licenseDirectories);

                m_initialized = true;
            }
        }

        public bool IsLicenseFeatureEnabled(Licenses feature) => m_Licenses.IsLicenseFeatureEnabled(feature);
        public int LicenseFeatureDaysAvailable(Licenses feature) => m_Licenses.LicenseFeatureDaysAvailable(feature);
        public LicenseType GetLicenseType(Licenses feature) => m_Licenses.GetLicenseType(feature);
        static string SimSer
        {
            get
            {
                string simSer = null;
                // The simulator serial is used only when both the usesim and simser arguments are
                // present; it takes the first simser value.
                if (CommandLineParser.Arguments.Instance["usesim *(\\S+) *(\\d*) *(\\d*)"].IsSet
                    && CommandLineParser.Arguments.Instance["simser"].IsSet)
                    simSer = CommandLineParser.Arguments.Instance["simser"].Values[0];
                return simSer;
            }
        }

        public bool Initialized => m_initialized;

        public ServiceType ServiceType => ServiceType.License;

        public string FileName => m_Licenses.FileName;

        public string LicenseCustomer => m_Licenses.LicenseCustomer;

        public string LicenseProject => m_Licenses.LicenseProject;

        public string LicenseSystemSN => m_Licenses.LicenseSystemSN;

        public string LicenseID => m_Licenses.LicenseID;
        public bool IsValid => m_Licenses.IsValid;

        public IEnumerable<(Licenses license, DateTime expiryDate)> AvailableLicenses => m_Licenses.AvailableLicenses;
        public DateTime ProductionDate => m_Licenses.ProductionDate;
        public DateTime ModificationDate => m_Licenses.ModificationDate;
        public ILicense License => m_Licenses.License;
    }
}
