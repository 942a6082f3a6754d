/*
 * Exposes two settings to the signal queue, read from GD on every access: the camera stripe height
 * in lines and the placement configuration's defect-signal output method.
 */
using TubeContracts.Enums;
using TubeContracts.Configuration;

namespace Brilato.Core.SystemQueues
{
    public class SignalQueueConfiguration : ISignalQueueConfiguration
    {
        public int CameraStripeHeightInLines
        {
            get { return GD.Settings.CameraStripeHeight_lines; }
        }

        public DefectSignalOutputMethod CurrentDefectSignalOutputMethod
        {
            get { return GD.SystemSettings.PlacementConfiguration.DefectSignalOutputMethod; }
        }
    }
}
