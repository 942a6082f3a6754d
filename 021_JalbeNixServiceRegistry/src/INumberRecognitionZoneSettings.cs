/*
 * Number-recognition zone settings that raise PropertyChanged, with a replaceable zone list and a
 * font name check.
 */
using System.Collections.Generic;
using System.ComponentModel;
using TubeContracts.Configuration;
using TubeContracts.Inspection.Features.OCR;

namespace JalbeNix.ServiceRegistry
{
    public interface INumberRecognitionZoneSettings : INotifyPropertyChanged
    {
        IEnumerable<SettingsType> Types { get; }

        List<INumberRecognitionZoneData> Zones { get; set; }

        void CheckValidFontNames();
    }
}
