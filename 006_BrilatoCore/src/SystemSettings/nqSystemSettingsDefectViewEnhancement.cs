using System;
using JalbeNix.ServiceRegistry.ServiceContracts;
using JalbeNix.ServiceRegistry;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Drawing;
using AuxiliaryFunctions;
using TubeContracts.Configuration;


namespace Brilato.Core.SystemSettings
{
    /// <summary>
    /// Settings for highlighting defects in the view; each setter raises PropertyChanged only when
    /// the stored value really changes.
    /// </summary>
    [StoreIn(StoreIn.Production)]
    public class nqSystemSettingsDefectViewEnhancement : ISettings, IDefectViewEnhancementSettings, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts with an empty handler so NotifyPropertyChange can raise the event without a null
        /// check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        private bool m_EnableWpfCaching = true;
        private bool m_AutoDefectZoomEnabled = true;
        private int m_DefectZoomWidth = 400;
        private int m_maximumBlobExtentForDefectViewEnhancementInPixel = 200;
        private int m_numberOfBlobsToEnhancePerBlobFilter = 3;
        private int m_enhancedRectangleThicknessInPixel = 3;
        private int m_enhancedBlobRectangleExtentInPixel = 50;
        private bool m_applyEnhancementAlsoInCaseOfBiggerDefects;
        private bool m_generateDebugDefectAreaImages;
        private bool m_storeDefectAreas = true;

        public nqSystemSettingsDefectViewEnhancement()
        {
        }

        /// <summary>
        /// Goes through the setters, so values are clamped and change notifications are raised;
        /// GenerateDebugDefectAreaImages is not copied.
        /// </summary>
        public void Assign(object src)
        {
            if (src is nqSystemSettingsDefectViewEnhancement s)
            {
                AutoDefectZoomEnabled = s.AutoDefectZoomEnabled;
                DefectZoomWidth = s.DefectZoomWidth;
                MaximumBlobSizeForDefectViewEnhancementInPixel = s.MaximumBlobSizeForDefectViewEnhancementInPixel;
                NumberOfBlobsToEnhancePerBlobFilter = s.NumberOfBlobsToEnhancePerBlobFilter;
                EnhancedBlobRectangleEnlargementInPixel = s.EnhancedBlobRectangleEnlargementInPixel;
                EnhancedRectangleThicknessInPixel = s.EnhancedRectangleThicknessInPixel;
                SuppressEnhancementInCaseOfBiggerDefects = s.SuppressEnhancementInCaseOfBiggerDefects;
                StoreDefectAreas = s.StoreDefectAreas;
                EnableWpfCaching = s.EnableWpfCaching;
            }
        }

        public bool AutoDefectZoomEnabled
        {
            get => m_AutoDefectZoomEnabled;
            set
            {
                if (m_AutoDefectZoomEnabled != value)
                {
                    m_AutoDefectZoomEnabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        public int DefectZoomWidth
        {
            get => m_DefectZoomWidth;
            set
            {
                value = AuxMath.LimitValue(value, 100, 1650); // 2016/04/19: max width is 1664, see also <see cref="GenicamStripeLightProvider.SetAOI()"/> and #15375 
                if (m_DefectZoomWidth != value)
                {
                    m_DefectZoomWidth = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Keeps a 16:9 aspect with integer division; e.g. width 400 gives height 225.
        /// </summary>
        public int DefectZoomHeight => 9 * m_DefectZoomWidth / 16;

        /// <summary>
        /// holds the information which type of settings this application offers; needed for getting the application specifics, if distributed settings are used. otherwise, this property can be ignored / not implemented.
        /// </summary>
        public SettingsType[] Type
        {
            get { return new SettingsType[] { SettingsType.DefectViewEnhancementConfiguration }; }
        }

        /// <summary>
        /// holds the name for adding the settings to a settings location like database or settings file.
        /// </summary>
        /// <example>"ISOHeartConfiguration"</example>
        public string Name
        {
            get { return "DefectViewEnhancementConfiguration"; }
        }

        public Settingsgroup Settingsgroup
        {
            get { return Settingsgroup.Production; }
        }

        /// <summary>
        /// This will be the maximum extent (width or height) of a blob where visual defect view enhancement is applied.
        /// </summary>
        public int MaximumBlobSizeForDefectViewEnhancementInPixel
        {
            get => m_maximumBlobExtentForDefectViewEnhancementInPixel;
            set
            {
                value = AuxMath.LimitValue(value, 0, 500);  // yields false results if value > buffer height!
                // VisualDefectViewEnhancementEnabled depends on this value, so its change is
                // notified separately when it flips; the same is done for the blob count below.
                if (value != m_maximumBlobExtentForDefectViewEnhancementInPixel)
                {
                    bool enabledBefore = VisualDefectViewEnhancementEnabled;
                    m_maximumBlobExtentForDefectViewEnhancementInPixel = value;
                    NotifyPropertyChange();
                    if (enabledBefore != VisualDefectViewEnhancementEnabled)
                    {
                        NotifyPropertyChange(nameof(VisualDefectViewEnhancementEnabled));
                    }
                }
            }
        }

        /// <summary>
        /// Setting either the blob extent or the blob count to 0 turns enhancement off.
        /// </summary>
        public bool VisualDefectViewEnhancementEnabled => m_maximumBlobExtentForDefectViewEnhancementInPixel > 0 && m_numberOfBlobsToEnhancePerBlobFilter > 0;

        /// <summary>
        /// This is the number of defect blobs to be visually enhanced per defect blob filter and per buffer buffer.
        /// </summary>
        public int NumberOfBlobsToEnhancePerBlobFilter
        {
            get => m_numberOfBlobsToEnhancePerBlobFilter;
            set
            {
                value = AuxMath.LimitValue(value, 0, 500);
                if (value != m_numberOfBlobsToEnhancePerBlobFilter)
                {
                    bool enabledBefore = VisualDefectViewEnhancementEnabled;
                    m_numberOfBlobsToEnhancePerBlobFilter = value;
                    NotifyPropertyChange();
                    if (enabledBefore != VisualDefectViewEnhancementEnabled)
                    {
                        NotifyPropertyChange(nameof(VisualDefectViewEnhancementEnabled));
                    }
                }
            }
        }

        /// <summary>
        /// Each defect will be displayed in a rectangle. Use this value to extend the width and height of the rectangle shown around each defect (on each side the value given will be added).
        /// </summary>
        public int EnhancedBlobRectangleEnlargementInPixel
        {
            get => m_enhancedBlobRectangleExtentInPixel;  // unit is pixel
            set
            {
                value = AuxMath.LimitValue(value, 0, 1000); // unit is pixel
                if (value != m_enhancedBlobRectangleExtentInPixel)
                {
                    m_enhancedBlobRectangleExtentInPixel = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Set the width of the rectangle displayed around defects.
        /// </summary>
        public int EnhancedRectangleThicknessInPixel
        {
            get => m_enhancedRectangleThicknessInPixel; // unit is pixel
            set
            {
                value = AuxMath.LimitValue(value, 0, 20);   // unit is pixel
                if (value != m_enhancedRectangleThicknessInPixel)
                {
                    m_enhancedRectangleThicknessInPixel = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// if there are big defects they sometimes can not be totally displayed and left (or right) border flickering will appear. if this flag is set, the defect view enhancement will be suppressed in those cases.
        /// </summary>
        public bool SuppressEnhancementInCaseOfBiggerDefects
        {
            // This property is stored in the field m_applyEnhancementAlsoInCaseOfBiggerDefects,
            // although the names differ in meaning.
            get => m_applyEnhancementAlsoInCaseOfBiggerDefects;
            set
            {
                if (value != m_applyEnhancementAlsoInCaseOfBiggerDefects)
                {
                    m_applyEnhancementAlsoInCaseOfBiggerDefects = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// if activated and if there is at least one bitmap motion defect, the "defect area" bitmaps will be saved to the directory %LocalAppData%/JMDefects
        /// </summary>
        public bool GenerateDebugDefectAreaImages 
        {
            get => m_generateDebugDefectAreaImages;
            set
            {
                if (value != m_generateDebugDefectAreaImages)
                {
                    m_generateDebugDefectAreaImages = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// if activated, all defect areas will be extracted after processing and stored to production database
        /// In old A-Line this value was implicitly 'false' but had to be explicitly 'true' in order to display defect areas
        /// </summary>
        public bool StoreDefectAreas
        {
            get => m_storeDefectAreas;
            set
            {
                if (value != m_storeDefectAreas)
                {
                    m_storeDefectAreas = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Inflates the rectangle in place by the enlargement on every side and returns true if its
        /// width or height is within the maximum extent; otherwise it is left unchanged.
        /// </summary>
        public bool GetEnhancedRect(ref Rectangle defectBlobBoundingRect)
        {
            // Either side being small is enough; e.g. a 1000 by 150 blob with maximum 200 is still
            // enhanced.
            if (defectBlobBoundingRect.Width <= m_maximumBlobExtentForDefectViewEnhancementInPixel || 
                defectBlobBoundingRect.Height <= m_maximumBlobExtentForDefectViewEnhancementInPixel)
            {
                // Grows each dimension by twice the enlargement; with 50, a 100 by 100 rectangle
                // becomes 200 by 200 and moves 50 up and left.
                defectBlobBoundingRect.Inflate(m_enhancedBlobRectangleExtentInPixel, m_enhancedBlobRectangleExtentInPixel);
                return true;
            }
            return false;
        }

        /// <summary>
        /// this property is used just by the "live image viewer"
        /// </summary>
        public bool EnableWpfCaching
        {
            get => m_EnableWpfCaching;
            set
            {
                if (m_EnableWpfCaching != value)
                {
                    m_EnableWpfCaching = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without an
        /// argument.
        /// </summary>
        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
