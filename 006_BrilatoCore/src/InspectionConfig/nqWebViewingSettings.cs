/*
 * Defines a collection type for web viewing settings whose only constructor defers to the generic
 * base, plus the per-entry setting class holding eight boolean display and encoder flags. Each
 * flag setter compares the incoming value with its backing field and calls NotifyPropertyChange
 * with the property's own name only on a real change, so listeners bound by name see no redundant
 * events when the same value is assigned again.
 */
using System.ComponentModel;
using TubeContracts.Configuration;

namespace Brilato.Core.InspectionConfig
{
    /// <summary>
    /// Collection of web viewing settings.
    /// </summary>
    /// <remarks>
    /// The inspection configurations must exist, therefore the constructor directly initializes
    /// the collection <see cref="nqBaseInspectionSettings{T}.Settings"/>.
    /// </remarks>
    public class nqWebViewingSettings : nqBaseInspectionSettings<nqWebViewingSetting>
    {
        /// <summary>
        /// Creates new instance of type <see cref="nqWebViewingSettings"/>.
        /// </summary>
        public nqWebViewingSettings() : base()
        {
        }
    }


    /// <summary>
    /// Entry type stored by the collection above; it implements IWebViewingUserSettings, and
    /// because each notification name comes from nameof, renaming a property also changes the
    /// string listeners receive.
    /// </summary>
    public class nqWebViewingSetting : nqBaseInspectionSetting, IWebViewingUserSettings, INotifyPropertyChanged
    {
        private bool m_mirrorLeftRight;
        public bool MirrorLeftRight
        {
            // The expression-bodied getter returns the backing field directly; the field defaults
            // to false, so a new entry starts with this flag off.
            get => m_mirrorLeftRight;
            set
            {
                // Assigning the current value, for example true when it is already true, skips
                // both the store and the notification.
                if(value != m_mirrorLeftRight)
                {
                    m_mirrorLeftRight = value;
                    NotifyPropertyChange(nameof(MirrorLeftRight));
                }
            }
        }

        private bool m_mirrorUpDown;
        public bool MirrorUpDown
        {
            get => m_mirrorUpDown;
            set
            {
                if(value != m_mirrorUpDown)
                {
                    m_mirrorUpDown = value;
                    NotifyPropertyChange(nameof(MirrorUpDown));
                }

            }
        }

        private bool m_rotateLiveImage;
        public bool RotateLiveImage
        {
            get => m_rotateLiveImage;
            set
            {
                if(value != m_rotateLiveImage)
                {
                    m_rotateLiveImage = value;
                    NotifyPropertyChange(nameof(RotateLiveImage));
                }
            }
        }

        private bool m_invertEncoderDirection;
        /// <summary>
        /// Same change-only pattern as the mirror flags; setting this from false to true raises
        /// exactly one notification naming InvertEncoderDirection.
        /// </summary>
        public bool InvertEncoderDirection
        {
            get => m_invertEncoderDirection;
            set
            {
                if(value != m_invertEncoderDirection)
                {
                    m_invertEncoderDirection = value;
                    NotifyPropertyChange(nameof(InvertEncoderDirection));
                }
            }
        }

        private bool m_traversingCameraMirrorLeftRight;
        /// <summary>
        /// The traversing camera flags are separate fields from MirrorLeftRight and MirrorUpDown,
        /// so changing one group never raises a notification for the other.
        /// </summary>
        public bool TraversingCameraMirrorLeftRight
        {
            get => m_traversingCameraMirrorLeftRight;
            set
            {
                if(value != m_traversingCameraMirrorLeftRight)
                {
                    m_traversingCameraMirrorLeftRight = value;
                    NotifyPropertyChange(nameof(TraversingCameraMirrorLeftRight));
                }
            }
        }

        private bool m_traversingCameraMirrorUpDown;
        public bool TraversingCameraMirrorUpDown
        {
            get => m_traversingCameraMirrorUpDown;
            set
            {
                if(value != m_traversingCameraMirrorUpDown)
                {
                    m_traversingCameraMirrorUpDown = value;
                    NotifyPropertyChange(nameof(TraversingCameraMirrorUpDown));
                }
            }
        }

        private bool m_traversingCameraOppositeXOrientations;
        /// <summary>
        /// Like every flag here, this defaults to false and notifies only under its own property
        /// name.
        /// </summary>
        public bool TraversingCameraOppositeXOrientations
        {
            get => m_traversingCameraOppositeXOrientations;
            set
            {
                if(value != m_traversingCameraOppositeXOrientations)
                {
                    m_traversingCameraOppositeXOrientations = value;
                    NotifyPropertyChange(nameof(TraversingCameraOppositeXOrientations));
                }
            }
        }

        private bool m_traversingCameraOppositeYOrientations;
        public bool TraversingCameraOppositeYOrientations
        {
            get => m_traversingCameraOppositeYOrientations;
            set
            {
                if(value != m_traversingCameraOppositeYOrientations)
                {
                    m_traversingCameraOppositeYOrientations = value;
                    NotifyPropertyChange(nameof(TraversingCameraOppositeYOrientations));
                }
            }
        }
    }
}
