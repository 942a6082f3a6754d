/*
 * Works out once, in a static constructor, which screen serves as the secondary display and how
 * many pixels per millimetre the primary monitor has. The secondary rectangle is the first
 * non-primary screen when the license service enables multi-monitor support, and otherwise the
 * primary screen. Pixel density comes from GDI device capabilities, optionally corrected by a
 * hardware lookup on the display's device ID. It falls back to 96 dpi when measuring throws, when
 * the result lies outside 2 to 10 px/mm, or when the hardware settings ask for the default
 * density.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using AuxiliaryFunctions;
using AuxiliaryFunctions.Hardware;
using System.Drawing;
using System.Linq;
using NLog;
using TubeContracts.Infrastructure;
using TubeInterop;

using Brilato.Licensing;

namespace Brilato.Core
{
    public static class nqPresentation
    {
        /// <summary>
        /// Resolved from the service registry on every access; the as cast yields null if the
        /// registered service has another type.
        /// </summary>
        static Brilato.Licensing.ILicenseService LicenseService
        {
            get { return JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.License] as Brilato.Licensing.ILicenseService; }
        }

        /// <summary>
        /// The static constructor, which runs after these field initializers, replaces these
        /// initial values.
        /// </summary>
        public static readonly Rectangle SecondaryMonitorRectangle = new Rectangle(1024, 0, 1680, 1050);
        public static readonly double RealPrimaryMonitor_X_px_mm = 3.7795275590551185;
        public static readonly double RealPrimaryMonitor_Y_px_mm = 3.7795275590551185;
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Top of the row of minimized window icons.
        /// </summary>
        public const int MinimizedWindowIconTop = nqConst.MinimizedWindowIconTop;

        public static bool SecondMonitorAvailable => nqConst.PrimaryMonitorRectangle != SecondaryMonitorRectangle;
        /// <summary>
        /// A square screen counts as landscape because the comparison uses &gt;=.
        /// </summary>
        public static bool PrimaryMonitorIsLandscape => nqConst.PrimaryMonitorRectangle.Width >= nqConst.PrimaryMonitorRectangle.Height;

        static nqPresentation()
        {
            var primaryScreen = Screen.AllScreens
                .Where(s => s.Primary).First();
            var screen = primaryScreen;

            //primaryMonitor or Tube Monitor is to be determined 
            //based on first found Non Primary Monitor.
            if (nqPresentation.LicenseService.IsMultiMonitorSupportEnabled())
            {
                screen = Screen.AllScreens
                    .Where(s => !s.Equals(primaryScreen)).FirstOrDefault()
                        ?? primaryScreen;
            }

            SecondaryMonitorRectangle = screen.Bounds;

            // The finally block below releases this device context, including when measuring
            // throws.
            IntPtr lhdcScreen = Gdi32.CreateDC("DISPLAY", primaryScreen.DeviceName, null, IntPtr.Zero);

            try
            {
                var vertSize = Gdi32.GetDeviceCaps(lhdcScreen, Gdi32.DeviceCap.VERTSIZE);

                var horzSize = Gdi32.GetDeviceCaps(lhdcScreen, Gdi32.DeviceCap.HORZSIZE);

                var vertRes = Gdi32.GetDeviceCaps(lhdcScreen, Gdi32.DeviceCap.VERTRES);

                var horzRes = Gdi32.GetDeviceCaps(lhdcScreen, Gdi32.DeviceCap.HORZRES);

                var deviceMode = new User32.DISPLAY_DEVICE();
                deviceMode.cb = Marshal.SizeOf(deviceMode);

                User32.EnumDisplayDevices(primaryScreen.DeviceName, 0, ref deviceMode, 0);

                if (!string.IsNullOrEmpty(deviceMode.DeviceID))
                {
                    // Takes the second backslash-separated segment of the device ID. An ID without
                    // a backslash throws here, and the catch turns that into the 96 dpi fallback.
                    var theValues = deviceMode.DeviceID.Split(new char[] { '\\' })[1];

                    AuxiliaryFunctions.Hardware.nqHardwareHelperLib.GetSizeForDevID(theValues, ref horzSize, ref vertSize);
                }

                // Resolution is divided by physical size in millimetres: 1080 rows over 300 mm
                // give 3.6 px/mm. A size of 0 gives infinity or NaN, which the check below
                // catches.
                RealPrimaryMonitor_Y_px_mm = (double)vertRes / vertSize;
                RealPrimaryMonitor_X_px_mm = (double)horzRes / horzSize;
            }
            catch (Exception ex)
            {
                RealPrimaryMonitor_X_px_mm = RealPrimaryMonitor_Y_px_mm = 3.7795275590551185;
                log.Warn(ex, "Couldn't calculate RealPrimaryMonitor size. Assuming 96dpi");
            }
            finally {
                Gdi32.DeleteDC(lhdcScreen);
            }

            //if a value is too high above..this is to override the above logic
            bool bIncorrectPixelResolution = (RealPrimaryMonitor_Y_px_mm > 10 || RealPrimaryMonitor_X_px_mm > 10);

            var aService = JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.Settings] as JalbeNix.ServiceRegistry.ISettingsService;

            if (aService != null)
            {
                HardwareSettings aHardwareSettings = aService[JalbeNix.ServiceRegistry.SettingsType.HardwareSettings] as HardwareSettings;

                if (aHardwareSettings != null)
                {
                    // Because the setting is OR-ed in, it can force the fallback but never cancel
                    // a detected error.
                    bIncorrectPixelResolution |=
                        aHardwareSettings.UseDefaultScreenPixelDensity;
                }
            }


            // Results below 2 px/mm (about 51 dpi), infinite results and NaN also fall back to 96
            // / 25.4 px/mm.
            if (bIncorrectPixelResolution || RealPrimaryMonitor_X_px_mm < 2 || RealPrimaryMonitor_Y_px_mm < 2
                 || double.IsInfinity(RealPrimaryMonitor_X_px_mm) || double.IsInfinity(RealPrimaryMonitor_Y_px_mm)
                  || double.IsNaN(RealPrimaryMonitor_X_px_mm) || double.IsNaN(RealPrimaryMonitor_Y_px_mm))
            {
                // 96 dpi ~ 3.7795275590551185 px / mm
                RealPrimaryMonitor_X_px_mm = RealPrimaryMonitor_Y_px_mm = 3.7795275590551185;
                log.Warn("Error calculating RealPrimaryMonitor size. Assuming 96dpi");
            }

            log.Info("Monitor resolution for registration Zone px/mm ({0}, {1})", RealPrimaryMonitor_X_px_mm, RealPrimaryMonitor_Y_px_mm);

        }

    }
}
