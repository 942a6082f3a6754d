/*
 * Holds live view zoom state: a zoom factor, a view center whose X and Y are each passed through
 * LimitValue(0, 1), and a strobe rectangle. Each setter raises PropertyChanged only when the
 * stored value actually changes. StrobeRect also raises ZoomChanged. Assign copies state from
 * another ZoomConfig through these same setters, so listeners see the same notifications as for
 * direct edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using AuxiliaryFunctions;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;

namespace JalbeNix.Core
{
    public class ZoomConfig : ISettings, INotifyPropertyChanged, IZoomConfig
    {
        /// <summary>
        /// Defaults put the center at the middle of the view with zoom 1.0.
        /// </summary>
        private double m_liveViewCenterX = 0.5;
        private double m_liveViewCenterY = 0.5;
        private double m_liveViewZoom = 1.0;
        private System.Windows.Rect m_StrobeRect;

        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = delegate { };
        public event Action ZoomChanged = () => { };
        public double LiveViewZoom
        {
            get
            {
                return m_liveViewZoom;
            }
            set
            {
                // Unlike the center values, zoom is stored as given, with no limit applied.
                if (m_liveViewZoom != value)
                {
                    m_liveViewZoom = value;
                    NotifyPropertyChange(nameof(LiveViewZoom));
                }
            }
        }

        public double LiveViewZoomCenterX
        {
            get
            {
                return m_liveViewCenterX;
            }
            set
            {
                // The value is limited before the comparison, so a value that limits to the
                // current center raises no notification.
                value = value.LimitValue(0, 1);
                if (value != m_liveViewCenterX)
                {
                    m_liveViewCenterX = value;
                    NotifyPropertyChange(nameof(LiveViewZoomCenterX));
                }
            }
        }

        public double LiveViewZoomCenterY
        {
            get
            {
                return m_liveViewCenterY;
            }
            set
            {
                value = value.LimitValue(0, 1);
                if (value != m_liveViewCenterY)
                {
                    m_liveViewCenterY = value;
                    NotifyPropertyChange(nameof(LiveViewZoomCenterY));
                }
            }
        }

        /// <summary>
        /// Sources that are not a ZoomConfig, including null, are ignored without error. StrobeRect
        /// is not copied, so ZoomChanged is never raised by Assign.
        /// </summary>
        public void Assign(object source)
        {
            var  other = source as ZoomConfig;

            if(other != null)
            {
                LiveViewZoomCenterX = other.LiveViewZoomCenterX;
                LiveViewZoomCenterY = other.LiveViewZoomCenterY;
                LiveViewZoom = other.LiveViewZoom;
            }
        }

        /// <summary>
        /// This is the only property that raises ZoomChanged, right after PropertyChanged.
        /// </summary>
        public Rect StrobeRect
        {
            get
            {
                return m_StrobeRect;
            }
            set
            {
                if (value != m_StrobeRect)
                {
                    m_StrobeRect = value;
                    NotifyPropertyChange(nameof(StrobeRect));
                    ZoomChanged();
                }
            }         
        }

        /// <summary>
        /// CallerMemberName fills the name when the method is called from a property without an
        /// argument.
        /// </summary>
        public void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Implemented explicitly, so the zoom settings type is only visible through ISettings.
        /// </summary>
        IEnumerable<SettingsType> ISettings.Types
        {
            get
            {
                return new[] { SettingsType.Zoom};
            }
        }
    }
}
