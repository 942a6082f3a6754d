/*
 * A pixel-to-millimetre converter whose resolution comes from the hardware settings in the service
 * registry. The value is looked up again on every conversion.
 */
using System;
using JalbeNix.ServiceRegistry;
using Brilato.Core.SystemSettings;
using TubeContracts.Configuration;

namespace Brilato.Core.Converter
{
    /// <summary>
    ///     Calculates with static values of nqDistortion.
    /// </summary>
    public class StripeCameraPixelToMillimeterConverter : PixelToMillimeterConverter<StripeCameraPixelToMillimeterConverter>
    {
        public StripeCameraPixelToMillimeterConverter()
        {
            Resolution = new StripeCameraMillimeterPerPixel();
        }
    }

    public class StripeCameraMillimeterPerPixel : IResolution
    {
        public double Value => HardwareSettings.StripeCameraResolutionMM;

        /// <summary>
        /// The as cast yields null when the registered settings are not HardwareSettings, and
        /// reading Value would then throw NullReferenceException.
        /// </summary>
        private static HardwareSettings HardwareSettings => (ServiceExtensions.Settings[SettingsType.Hardware]) as HardwareSettings;
    }
}
