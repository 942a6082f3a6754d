/*
 * Mutable gain settings, a master gain, a boost flag and red, green and blue gains, with Assign
 * inherited from AssignableSettingsBase.
 */
using JalbeNix.Vision.Contracts;

namespace JalbeNix.Vision.Settings
{
    public class AssignableGainSettings : AssignableSettingsBase, IGainSettings
    {
        public int MasterGain { get; set; }
        public bool BoostEnabled { get; set; }
        public int RedGain { get; set; }
        public int GreenGain { get; set; }
        public int BlueGain { get; set; }
    }
}
