/*
 * File-system-stored settings holding one camera settings proxy per camera. AssignAs rebuilds that
 * list as fresh ProxySettings copies of another instance's proxies.
 */
using System.Collections.Generic;
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;

namespace JalbeNix.Vision.Settings
{
    [StoreIn(StoreIn.FileSystem)]
    public class CameraDeviceSettings : TubeContracts.Pattern.NotifyPropertyChanged, ISettings
    {
        public IEnumerable<SettingsType> Types => new[] { SettingsType.CameraDevice };

        public void AssignAs(object other, StoreIn storeIn)
        {
            if (other == null) return;
            // A null source returns first, and any store target other than the file system leaves
            // the list unchanged.
            if (storeIn == StoreIn.FileSystem)
            {
                var settings = other as CameraDeviceSettings;

                var list = new List<ICameraSettingsProxy>();
                foreach (var proxy in settings.CameraSettings)
                {
                    var s = new ProxySettings();
                    s.Assign(proxy);
                    list.Add(s);
                }
                // The list is replaced as a whole, and it holds new copies rather than the
                // source's proxy objects.
                CameraSettings = list;
            }
        }

        public List<ICameraSettingsProxy> CameraSettings { get; set; } = new List<ICameraSettingsProxy>();
    }
}
