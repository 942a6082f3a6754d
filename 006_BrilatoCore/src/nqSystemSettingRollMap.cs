/*
 * Holds legacy roll-map display settings as plain properties with defaults. The minimum update
 * interval is the exception: it is read from and written to the shared
 * TubeSystem.Objects.DefectsData rather than stored here. The medium and large size factors bound
 * each other so that medium stays below large.
 */
using JalbeNix.ServiceRegistry;
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using TubeContracts.Configuration;

namespace Brilato.Core
{
    [Obsolete("Use RollMapSettings instead")]
    public class nqSystemSettingRollMap
    {
        /// <summary>
        /// Starts with an empty handler so raising it needs no null check; no setter shown here
        /// raises it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };

        public string RollmapDirection { get; set; }
        public string LaneArrangement { get; set; }
        public bool HideWebDisplacementIndicator { get; set; }

        public int MinimumUpdateIntervalInMilliseconds
        {
            get { return TubeSystem.Objects.DefectsData.MinimumLiveUpdateIntervalInMilliseconds; }
            set { TubeSystem.Objects.DefectsData.MinimumLiveUpdateIntervalInMilliseconds = value; }
        }

        public int MinimumVisualDefectSize { get; set; } = 2;
        public int MinimumRegistrationQualityForLivePixelsShow { get; set; } = 80;
        public bool IconizeOnInspectionOff { get; set; } = true;

        private int mediumSizeFactor = 5;
        public int MediumSizeFactor {
            get
            {
                return mediumSizeFactor;
            }
            set
            {
                // Bounded by the current large factor, so the order of setting matters: with large
                // at its default 25, setting medium to 30 gives 24, even if large is raised
                // afterwards.
                mediumSizeFactor = AuxMath.LimitValue(value, 2, largeSizeFactor - 1);
            }
        }

        private int largeSizeFactor = 25;
        public int LargeSizeFactor
        {
            get
            {
                return largeSizeFactor;
            }
            set
            {
                // Pushes large just above medium: with medium at 5, setting 3 gives 6.
                if(value <= mediumSizeFactor)
                {
                    value = mediumSizeFactor + 1;
                }
                largeSizeFactor = value;
            }
        }

        public bool UseRelativeDefectSizeClassification { get; set; }
        public int MediumSizeAbsoluteMM2 { get; set; }
        public int LargeSizeAbsoluteMM2 { get; set; }

        public bool AutoFullScaleEnabledOnStartUp { get; set; } = true;

        public int AutoFullScaleMaximumNumberOfDefects { get; set; } = 1000;

        public int FlushIntervalSeconds { get; set; } = 30;

        public double UserPreferredRepeatWidthInScreenPixel { get; set; } = 8;

        public bool ShowCameraErrors { get; set; } = true;
    }


}
