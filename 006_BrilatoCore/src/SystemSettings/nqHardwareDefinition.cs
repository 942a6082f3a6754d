/*
 * Holds hardware presence flags as public fields; only the main front light defaults to present,
 * and every other flag defaults to false.
 */
using System;

namespace Brilato.Core.SystemSettings
{
    [Obsolete("Use HardwareSettings from SettingsService.")]
    public class nqHardwareDefinition
    {
        #region constructors
        public nqHardwareDefinition()
        {
        }
        #endregion
        
        #region public fields
        public bool HasFpgaType5M570;
        public bool HasMainUVLight;
        public bool HasMainFrontLight = true;
        public bool HasMainBackLight;
        public bool HasMainBackLight2;
        #endregion
    }
}
