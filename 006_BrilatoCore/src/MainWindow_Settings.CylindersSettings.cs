/*
 * Keeps a list of named cylinder settings plus one working set that follows the entry named by
 * SelectedSettingsKey. Setting the key fills the working set from the list entry with that name.
 * Changes to the working set are re-raised as property changes and passed, together with the
 * matching list entry, to Reflection.AssignProperty. The proxy properties read and write the
 * working set. UseCylinder needs Initialize to have found the license service, hardware settings
 * that expect a traversing camera, and a non-blank key.
 */
using AuxiliaryFunctions;
using Brilato.Core.SystemSettings;
using Brilato.Licensing;
using JalbeNix.ServiceRegistry;
using JalbeNix.Serialization.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.Pattern;
using TubeRecorder.DefectFile;
using TubeSystem;

namespace Brilato.Core
{
    [StoreIn(StoreIn.Users)]
    [ObsoleteFileName("CylinderCircumferences.xml")]
    public class CylindersSettings : NotifyPropertyChanged, IInitializableSettings, ICylinderSetting
    {

        /// <summary>
        /// All four conditions must hold. Before Initialize, or with a blank key, the result is
        /// false.
        /// </summary>
        public bool UseCylinder => m_LicenseService != null && HardwareSettings != null && HardwareSettings.TraversingCameraExpected && !string.IsNullOrWhiteSpace(SelectedSettingsKey);

        /// <summary>
        /// Name of the selected cylinder settings
        /// This is a proxy to the selected setting set for serialization purposes.
        /// </summary>
        [XmlIgnore]
        public string Name
        {
            get
            {
                return SelectedSettingsSet.Name;
            }
            set
            {
                SelectedSettingsSet.Name = value;
            }
        }

        /// <summary>
        /// Length of the known cylinder
        /// This is a proxy to the selected setting set for serialization purposes.
        /// </summary>
        [XmlIgnore]
        public double UserEnteredLengthMM
        {
            get
            {
                return SelectedSettingsSet.UserEnteredLengthMM;
            }
            set
            {
                SelectedSettingsSet.UserEnteredLengthMM = value;
            }
        }


        

        /// <summary>
        /// Tracking length offset for PWC
        /// This is a proxy to the selected setting set for serialization purposes.
        /// </summary>
        [XmlIgnore]
        public double TrackingLengthOffsetMM
        {
            get
            {
                return SelectedSettingsSet.TrackingLengthOffsetMM;
            }
            set
            {
                SelectedSettingsSet.TrackingLengthOffsetMM = value;
            }

        }

        /// <summary>
        /// The real length of the cylinder_mm based on the user entered value;
        /// </summary>
        [XmlIgnore]
        public double RealLengthMM
        {
            get
            {
                return SelectedSettingsSet.RealLengthMM;
            }
        }

        /// <summary>
        /// IsValid is used to determine if the settings are valid for use on live data 
        /// </summary>
        /// <remarks>
        /// This is a proxy to the selected setting set for serialization purposes.
        /// </remarks>
        [XmlIgnore]
        public bool IsValid
        {
            get
            {
                return SelectedSettingsSet.IsValid;
            }
            set
            {
                SelectedSettingsSet.IsValid = value;
            }

        }



        /// <summary>
        /// This object never changes; selecting another key refills it through AssignNQ instead of
        /// replacing it.
        /// </summary>
        [XmlIgnore]
        public ICylinderSetting SelectedSettingsSet { get; private set; } = new CylinderSetting();


        string m_SelectedSettingsKey;

        [StoreAsUser]
        public string SelectedSettingsKey
        {
            get
            {
                return m_SelectedSettingsKey;
            }
            set
            {
                if (value != m_SelectedSettingsKey)
                {
                    // UseCylinder depends on the key, so its value is captured before the change
                    // and a second notification is raised only if the result flips.
                    var useCylinderStatus = UseCylinder;

                    m_SelectedSettingsKey = value;
                    NotifyPropertyChange(nameof(SelectedSettingsKey));

                    if (useCylinderStatus != UseCylinder)
                        NotifyPropertyChange(nameof(UseCylinder));
                }

                (SelectedSettingsSet as CylinderSetting).AssignNQ(this.ElementFromName(SelectedSettingsKey));
            }
        }


        private ILicenseService m_LicenseService;
        public CylindersSettings()
        {
            // The subscription is made once; it stays valid because SelectedSettingsSet is never
            // replaced.
            SelectedSettingsSet.PropertyChanged += OnSelectedSettingsChanged;
        }

        private void OnSelectedSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyPropertyChange(e.PropertyName);
            // When no list entry matches the selected key, the change is only re-raised and
            // nothing is passed to AssignProperty.
            var setting = this.ElementFromName(this.SelectedSettingsKey);
            if (setting != null)
            {
                Reflection.AssignProperty(sender, setting, e.PropertyName);
            }
        }

        List<nqCylinderSetting> _cylinderList = new List<nqCylinderSetting>();
        public List<nqCylinderSetting> CylinderList
        {
            get
            {
                return _cylinderList;
            }
            set
            {
                _cylinderList = value;
            }

        }

        public void Add(nqCylinderSetting aSystemSettingCylinder)
        {
            _cylinderList.Add(aSystemSettingCylinder);
        }

        public nqCylinderSetting ElementFromName(string name)
        {
            // Names are not kept unique; with duplicates the first entry in list order wins, and
            // no match gives null.
            var cyl = _cylinderList.FirstOrDefault(p => p.Name == name);

            return cyl;

        }
        public void Insert(int aIndex, string aName)
        {
            var cyl = new nqCylinderSetting(aName);

            _cylinderList.Insert(aIndex, cyl);
        }

        public int Count => _cylinderList.Count;

        public IEnumerable<SettingsType> Types
        {
            get
            {
                return new[] { SettingsType.CylinderSettings };
            }
        }

        public bool Initialized => m_LicenseService != null;

        public void RemoveByName(string name)
        {
            // Removes only the first entry with that name and does nothing when none matches.
            var cyl = _cylinderList.Where(x => x.Name == name).FirstOrDefault();
            if (cyl == null)
                return;
            _cylinderList.Remove(cyl);
        }

        public nqCylinderSetting[] ToArray()
        {
            return _cylinderList.ToArray();
        }
        public nqCylinderSetting[] ToSortedArray()
        {
            // Sorted ascending by entered length; OrderBy is stable, so equal lengths keep their
            // list order. A new array is returned each time, so the stored list itself is left
            // unchanged.
            return _cylinderList.OrderBy(x => x.UserEnteredLength_mm).ToArray();
        }
        public List<nqCylinderSetting> ToSortedList()
        {
            return _cylinderList.OrderBy(x => x.UserEnteredLength_mm).ToList();
        }

        public void Initialize()
        {
            // A second call does nothing; Initialized turns true as soon as the license service
            // lookup returns a non-null result.
            if (Initialized)
                return;

            m_LicenseService = ServiceExtensions.Services[ServiceType.LicenseService] as ILicenseService;
        }

        /// <summary>
        /// Looked up from the settings registry on each access; the result is null when the
        /// registered object is not a HardwareSettings.
        /// </summary>
        static HardwareSettings HardwareSettings => ServiceExtensions.Settings[SettingsType.HardwareSettings] as HardwareSettings;
    }
}
