/*
 * Supplies a camera stripe with no camera behind it: Data points at one shared, cleared native
 * buffer sized from the stripe camera sensor width, and Unlock does nothing.
 */
using System;

using JalbeNix.Vision.Contracts;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;


namespace Brilato.Core
{
    internal class NullStripe : ISimpleCameraStripe
    {
        /// <summary>
        /// Shared by every instance; only the first constructor that finds stripe camera settings
        /// creates it, and Data needs it to exist.
        /// </summary>
        static Native.ExclusiveNativeBuffer s_BlackLines;
        public NullStripe()
        {

            if (null == s_BlackLines)
            {
                var stripeSettings = ServiceExtensions.Settings[SettingsType.StripeCamera] as IStripeCameraSettings;
                if (null != stripeSettings)
                {
                    s_BlackLines = new Native.ExclusiveNativeBuffer("NullStripe", stripeSettings.StripeCameraSensorWidthPX, 400, 4, false, false, true);
                    s_BlackLines.Clear();
                }
            }
        }

        public override string ToString()
        {
            return "NullStripe";
        }

        public IntPtr Data
        {
            get
            {
                return s_BlackLines.MemoryPtr;
            }
        }

        public void Unlock()
        {

        }
    }
}
