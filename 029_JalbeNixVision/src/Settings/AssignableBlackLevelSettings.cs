/*
 * Mutable black level settings, an auto-mode flag and an offset, with Assign inherited from
 * AssignableSettingsBase.
 */
using JalbeNix.Vision.Contracts;

namespace JalbeNix.Vision.Settings
{
    public class AssignableBlackLevelSettings : AssignableSettingsBase, IBlackLevelSettings
    {
        public bool AutoModeEnabled { get; set; }
        public double Offset { get; set; }
    }
}
