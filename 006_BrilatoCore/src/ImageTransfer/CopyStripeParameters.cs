/*
 * Gathers, for the stripe copy strategies, the settings they pass to the native copy routines. At
 * construction it reads five settings objects from the service registry and subscribes weakly to
 * PropertyChanged on four of them. It caches the up-down mirror flag, the left paddings and the
 * first red pixel origin, and recomputes them when the matching property changes. All other values
 * are read live on each get. Changes to direct debayering or white balance invoke the callback
 * given by CopyStripeContext, which selects a new strategy.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using TubeContracts.Configuration;

namespace Brilato.Core.ImageTransfer
{
    public class CopyStripeParameters
    {
        /// <summary>
        /// Assigned last in the constructor, so a debayering or white balance change raised before
        /// then invokes nothing through the null-conditional call.
        /// </summary>
        private readonly Action m_updateStrategyAction;

        /// <summary>
        /// These field initializers run before the constructor body, so the handler registrations
        /// below always see the looked-up objects.
        /// </summary>
        private readonly IWebViewingSettings m_webViewingSettings =
            JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.WebViewingSettings] as IWebViewingSettings;

        private readonly StripeCameraSettings m_stripeCameraSettings =
            JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.StripeCameraSettings] as StripeCameraSettings;

        private readonly Brilato.Core.SystemSettings.HardwareSettings m_hardwareSettings =
            JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.Hardware] as Brilato.Core.SystemSettings.HardwareSettings;

        private readonly IScanModeInspectionSetting m_scanModeInspectionSettings =
            JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.ScanMode] as IScanModeInspectionSetting;

        /// <summary>
        /// Camera settings get no change handler, so a change to UseVision alone does not re-run
        /// strategy selection.
        /// </summary>
        private readonly CameraSettings m_cameraSettings = 
            JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.Camera] as CameraSettings;

        /// <summary>
        /// Cached copy of the mirror flag; it changes only through OnWebViewChanged.
        /// </summary>
        private bool m_mirrorUpDown;
        /// <summary>
        /// Holds one padding per camera and may be null; CheckLeftPaddings refills it before a
        /// copy.
        /// </summary>
        private int[] m_LeftPaddings;
        private int m_firstRedPixelX;
        private int m_firstRedPixelY;

        public CopyStripeParameters(Action updateStrategyAction)
        {
            // The weak registration keeps the long-lived settings objects from holding this
            // instance alive.
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>
                .AddHandler(this.m_webViewingSettings, "PropertyChanged", OnWebViewChanged);

            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>
                .AddHandler(this.m_stripeCameraSettings, "PropertyChanged", OnStripeCameraSettingsChanged);

            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>
                .AddHandler(this.m_scanModeInspectionSettings, "PropertyChanged", OnScanModeInspectionSettingsChanged);

            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>
                .AddHandler(this.m_hardwareSettings, "PropertyChanged", OnHardwareSettingsChanged);

            m_mirrorUpDown = this.m_webViewingSettings.MirrorUpDown;
            FillLeftPaddings();

            SetFirstRedPixel();

            this.m_updateStrategyAction = updateStrategyAction;
        }

        /// <summary>
        /// Static, so every instance and CopyStripeContext.UpdateStrategy share one value; setting
        /// it does not by itself select a new strategy.
        /// </summary>
        public static bool IsGrayScaleCamera { get; set; }

        /// <summary>
        /// Written by CopyStripeContext as a float and passed to the demosaicing routines.
        /// </summary>
        public float Saturation { get; set; }

        public bool MirrorUpDown
        {
            get { return m_mirrorUpDown; }
        }

        public int FirstRedPixelX
        {
            get { return m_firstRedPixelX; }
        }

        public int FirstRedPixelY
        {
            get { return m_firstRedPixelY; }
        }

        public int StripeHeight
        {
            get { return m_scanModeInspectionSettings.CameraStripeHeight_lines; }
        }

        public int SensorWidth
        {
            get { return this.m_stripeCameraSettings.StripeCameraSensorWidthPX; }
        }

        public int SensorHeight
        {
            get { return this.m_stripeCameraSettings.StripeCameraSensorHeightPX; }
        }

        public int TotalNumberOfUsedPixels
        {
            get { return this.m_scanModeInspectionSettings.AlignedStripeWidthTotalNumberOfUsedPixels; }
        }

        public int[] CameraSequence
        {
            get { return this.m_stripeCameraSettings.CameraIDSequenceForCopyStripe; }
        }

        public int[] LeftPaddings
        {
            get { return m_LeftPaddings; }
        }

        public int GlobalStripeOffset
        {
            get { return m_scanModeInspectionSettings.GlobalStripeOffset; }
        }

        public int[] StripeOffsetArray
        {
            // Calls the settings method on every get, so each copy takes the current offsets.
            get { return m_scanModeInspectionSettings.StripeOffsetArray(); }
        }

        public int WhiteBalanceShiftDivider
        {
            get { return this.m_stripeCameraSettings.WhiteBalanceShiftDivider; }
        }

        public bool UseWhiteBalance
        {
            get { return this.m_stripeCameraSettings.UseWhiteBalance; }
        }

        public bool UseVision
        {
            get { return m_cameraSettings.UseVision; }
        }

        public bool UseDirectDebayering
        {
            get { return this.m_stripeCameraSettings.UseDirectDebayering; }
        }

        /// <summary>
        /// Every copy strategy calls this before reading LeftPaddings, so a null cache is rebuilt
        /// on first use.
        /// </summary>
        public void CheckLeftPaddings()
        {
            if (m_LeftPaddings == null)
            {
                FillLeftPaddings();
            }
        }

        private void OnHardwareSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // A new camera count changes how many entries the mirrored padding calculation
            // produces.
            if (e.PropertyName == "NumberOfStripeCamerasExpected")
            {
                this.FillLeftPaddings();
            }
        }

        private void OnStripeCameraSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "UseDirectDebayering":
                case "UseWhiteBalance":
                    // Only these two flags take part in strategy selection among the handled
                    // events, so only they trigger the callback.
                    this.m_updateStrategyAction?.Invoke();
                    break;

                // The sensor width enters the mirrored padding formula.
                case "StripeCameraSensorWidthPX":
                    this.FillLeftPaddings();
                    break;
            }
        }

        private void OnScanModeInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "LeftPaddings":
                case "StripeWidthNumberOfUsedPixels":
                    FillLeftPaddings();
                    break;
            }
        }

        private void OnWebViewChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "MirrorUpDown":
                    {
                        // Reads the new flag from the sender; the first red pixel is then
                        // recomputed from the live settings.
                        m_mirrorUpDown = (sender as IWebViewingSettings).MirrorUpDown;
                        SetFirstRedPixel();
                        break;
                    }
                case "MirrorLeftRight":
                    {
                        // Left-right mirroring switches the side the paddings are measured from,
                        // so both cached values are rebuilt.
                        this.FillLeftPaddings();
                        SetFirstRedPixel();
                        break;
                    }
            }
        }

        private void SetFirstRedPixel()
        {
            // Each mirrored axis moves the origin passed to the demosaicing routines by one pixel:
            // 1 when mirrored, 0 otherwise.
            m_firstRedPixelX = m_webViewingSettings.MirrorLeftRight ? 1 : 0;
            m_firstRedPixelY = m_webViewingSettings.MirrorUpDown ? 1 : 0;
        }

        private void FillLeftPaddings()
        {
            // When mirrored, each padding is counted from the other sensor edge: width 2048,
            // padding 100 and 1800 used pixels give 2048 - 100 - 1800 = 148.
            if (this.m_webViewingSettings.MirrorLeftRight)
            {
                // One entry per expected camera, indexed into the padding and used-pixel arrays of
                // the scan mode settings.
                m_LeftPaddings = Enumerable.Range(0, this.m_hardwareSettings.NumberOfStripeCamerasExpected)
                    .Select(i => this.m_stripeCameraSettings.StripeCameraSensorWidthPX - this.m_scanModeInspectionSettings.LeftPaddings[i] - this.m_scanModeInspectionSettings.StripeWidthNumberOfUsedPixels[i])
                    .ToArray();
            }
            else
            {
                // Copies the configured paddings into a new array unchanged.
                m_LeftPaddings = m_scanModeInspectionSettings.LeftPaddings.ToArray();
            }
        }
    }
}
