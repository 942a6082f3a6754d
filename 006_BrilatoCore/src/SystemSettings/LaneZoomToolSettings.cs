/*
 * Stores display settings for the lane zoom tool: an initial zoom size, a lane-separator opacity
 * and a window size, with defaults of 120, 0.8 and 240. Each setter stores a value and calls the
 * inherited NotifyPropertyChange only when the value differs from the current one.
 */
using JalbeNix.ServiceRegistry;
using System.Collections.Generic;
using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace Brilato.Core.SystemSettings
{
    [StoreIn(StoreIn.File)]
    [ObsoleteFileName("Core_LaneZoomToolConfiguration_LaneZoomToolConfiguration.xml")]
    public class LaneZoomToolSettings : NotifyPropertyChanged, ILaneZoomToolConfiguration
    {
        public int InitialZoomSizeInPixel
        {
            get => m_InitialZoomSizeInPixel;
            set
            {
                if (value != m_InitialZoomSizeInPixel)
                {
                    m_InitialZoomSizeInPixel = value;
                    NotifyPropertyChange();
                }
            }
        }

        private int m_InitialZoomSizeInPixel = 120;

        public double LaneSeparatorOpacity
        {
            get => m_LaneSeparatorOpacity;
            set
            {
                // The double is compared exactly, so any difference at all counts as a change and
                // raises the notification.
                if (value != m_LaneSeparatorOpacity)
                {
                    m_LaneSeparatorOpacity = value;
                    NotifyPropertyChange();
                }
            }
        }

        private double m_LaneSeparatorOpacity = 0.8;

        public IEnumerable<SettingsType> Types { get { yield return SettingsType.LaneZoomToolSettings; } }

        public int WindowSize
        {
            get => m_WindowSize;
            set
            {
                if (value != m_WindowSize)
                {
                    m_WindowSize = value;
                    NotifyPropertyChange();
                }
            }
        }

        private int m_WindowSize = 240;
    }
}
