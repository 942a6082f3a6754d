/*
 * Reads and writes the camera's black-level offset through its AnalogControl properties; auto
 * black level is reported as off, and turning it on throws. Every access first sets the selector
 * to "DigitalAll", because the blackLevel value and its limits refer to whatever channel is
 * currently selected.
 */
#region

using System;
using mv.impact.acquire;
using NLog;
using JalbeNix.Vision.Contracts;

#endregion

namespace JalbeNix.MV.BlueFox
{
    internal class BlackLevelSettings : IBlackLevelSettings
    {
        #region Constants

        private const string blackLevelAutoOff = "Off";
        private const string blackLevelAutoOn = "Continuous";

        #endregion Constants

        private static Logger log = LogManager.GetCurrentClassLogger();

        private readonly Camera camera;

        public BlackLevelSettings(Camera camera)
        {
            this.camera = camera;
        }

        public bool AutoModeEnabled
        {
            get => false;

            // Any assignment throws, even assigning false, so callers must check that auto mode is
            // supported before they set it.
            set => throw new NotSupportedException($"Auto black level is not supported by this '{camera.Model}' cameras!");
        }

        public double Offset
        {
            get
            {
                camera.AnalogControl.blackLevelSelector.writeS("DigitalAll");
                return camera.AnalogControl.blackLevel.read();
            }

            set
            {
                // The value is clamped to the device limits before it is written. For example,
                // with a range of 0 to 100, setting 150 writes 100 to the camera, but the proxy
                // settings still store the requested 150.
                var (minBlackLevel, maxBlackLevel) = GetValueRange();
                var blackLevel = Math.Min(maxBlackLevel,
                    Math.Max(minBlackLevel,
                        value));

                camera.AnalogControl.blackLevelSelector.writeS("DigitalAll");
                camera.AnalogControl.blackLevel.write(blackLevel);
                camera.ProxySettings.BlackLevelSettings.Offset = value;
            }
        }

        protected bool AutoModeEnabledSupported => false;

        private (double, double) GetValueRange()
        {
            camera.AnalogControl.blackLevelSelector.writeS("DigitalAll");
            return (camera.AnalogControl.blackLevel.minValue, camera.AnalogControl.blackLevel.maxValue);
        }
    }
}
