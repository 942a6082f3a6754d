using System.Collections.Generic;
using System.Drawing;

using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Pattern;

using JalbeNix.ServiceRegistry;

namespace Brilato.Core.SystemSettings
{
    /// <summary>
    /// Settings of the operator window (SettingsType.UI); the old SystemSettings.xml values
    /// SettingsDlgCode and VisualSettingsZoomRectangleColorName move here when it is migrated.
    /// </summary>
    [StoreIn(StoreIn.System)]
    public class UISettings : NotifyPropertyChanged, ISettings, IUISettings
    {
        public IEnumerable<SettingsType> Types => new[] { SettingsType.UI };

        private string m_SettingsDlgCode = string.Empty;
        private bool m_MovableMainWindow;
        private Point m_MainWindowPosition;
        private bool m_AllowReferenceMoveDuringInspection;
        private string m_ZoomRectangleColorName;

        /// <summary>
        /// The code the settings dialog asks for; empty: it opens without a code.
        /// </summary>
        public string SettingsDlgCode
        {
            get => m_SettingsDlgCode;
            set => SetProperty(ref m_SettingsDlgCode, value);
        }

        /// <summary>
        /// Off: the operator window fills the primary screen.
        /// </summary>
        public bool MovableMainWindow
        {
            get => m_MovableMainWindow;
            set => SetProperty(ref m_MovableMainWindow, value);
        }

        /// <summary>
        /// Where the movable operator window was last; the window writes it when it moves.
        /// </summary>
        public Point MainWindowPosition
        {
            get => m_MainWindowPosition;
            set => SetProperty(ref m_MainWindowPosition, value);
        }

        /// <summary>
        /// Off: the repeat and registration zones are locked while inspection runs.
        /// </summary>
        public bool AllowReferenceMoveDuringInspection
        {
            get => m_AllowReferenceMoveDuringInspection;
            set => SetProperty(ref m_AllowReferenceMoveDuringInspection, value);
        }

        public string ZoomRectangleColorName
        {
            get => m_ZoomRectangleColorName;
            set => SetProperty(ref m_ZoomRectangleColorName, value);
        }
    }
}
