/*
 * Settings for barcode zones that raise PropertyChanged. Zones is a mutable List that callers can
 * replace, and Types lists the settings types involved.
 */
using System.Collections.Generic;
using System.ComponentModel;
using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Inspection.Features.Barcode;

namespace JalbeNix.ServiceRegistry
{
    public interface IBarcodeZoneSettings : INotifyPropertyChanged
    {
        IEnumerable<SettingsType> Types { get; }

        List<IBarcodeZoneData> Zones { get; set; }
    }
}
