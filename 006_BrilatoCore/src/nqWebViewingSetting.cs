/*
 * Holds image orientation flags for web viewing on top of nqBaseInspectionSetting: mirroring,
 * rotation, encoder direction, and the traversing camera's mirror and opposite-orientation flags.
 * Each setter stores the new value and raises PropertyChanged only when the value actually
 * differs, so assigning the current value again sends no event.
 */
namespace Brilato.Core
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using TubeContracts.Configuration;

    public class nqWebViewingSetting : nqBaseInspectionSetting, IWebViewingSettings,
    INotifyPropertyChanged
    {
        /// <summary>
        /// Starts with an empty delegate, so NotifyPropertyChange can invoke it without a null
        /// check even when nothing has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        private bool m_traversingCameraOppositeYOrientations;
        private bool m_traversingCameraOppositeXOrientations;
        private bool m_traversingCameraMirrorUpDown;
        private bool m_invertEncoderDirection;
        private bool m_rotateLiveImage;
        private bool m_mirrorUpDown;
        private bool m_mirrorLeftRight;
        private bool m_traversingCameraMirrorLeftRight;
        
        /// <summary>
        /// Every property follows the same compare, store, notify order; the field is updated
        /// before the event fires, so handlers that read the property see the new value.
        /// </summary>
        public bool MirrorLeftRight
        {
            get { return m_mirrorLeftRight; }
            set
            {
                if (value != m_mirrorLeftRight)
                {
                    m_mirrorLeftRight = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool MirrorUpDown
        {
            get { return m_mirrorUpDown; }
            set
            {
                if (value != m_mirrorUpDown)
                {
                    m_mirrorUpDown = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool RotateLiveImage
        {
            get { return m_rotateLiveImage; }
            set
            {
                if (value != m_rotateLiveImage)
                {
                    m_rotateLiveImage = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Only stored and announced here; what changes when the encoder direction is inverted is
        /// left to the subscribers and readers of this setting.
        /// </summary>
        public bool InvertEncoderDirection
        {
            get { return m_invertEncoderDirection; }
            set
            {
                if (value != m_invertEncoderDirection)
                {
                    m_invertEncoderDirection = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool TraversingCameraMirrorLeftRight
        {
            get { return m_traversingCameraMirrorLeftRight; }
            set
            {
                if (value != m_traversingCameraMirrorLeftRight)
                {
                    m_traversingCameraMirrorLeftRight = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool TraversingCameraMirrorUpDown
        {
            get { return m_traversingCameraMirrorUpDown; }
            set
            {
                if (value != m_traversingCameraMirrorUpDown)
                {
                    m_traversingCameraMirrorUpDown = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Same pattern; a repeated assignment of the same value is silently ignored and raises no
        /// event.
        /// </summary>
        public bool TraversingCameraOppositeXOrientations
        {
            get { return m_traversingCameraOppositeXOrientations; }
            set
            {
                if (value != m_traversingCameraOppositeXOrientations)
                {
                    m_traversingCameraOppositeXOrientations = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool TraversingCameraOppositeYOrientations
        {
            get { return m_traversingCameraOppositeYOrientations; }
            set
            {
                if (value != m_traversingCameraOppositeYOrientations)
                {
                    m_traversingCameraOppositeYOrientations = value;
                    NotifyPropertyChange();
                }
            }
        }
        /// <summary>
        /// CallerMemberName fills in the calling member's name, e.g. "MirrorUpDown" when called
        /// from that setter, so each setter raises the event with its own property name without a
        /// string literal.
        /// </summary>
        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
