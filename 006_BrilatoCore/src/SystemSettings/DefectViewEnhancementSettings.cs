/*
 * Holds the user-entered parameters for highlighting small defect blobs in the defect view, and
 * applies two of them to blob bounding rectangles. Each setter limits its input, skips values that
 * have not changed and raises PropertyChanged through NotifyPropertyChange, which picks up the
 * caller's property name. VisualDefectViewEnhancementEnabled is derived from the blob extent and
 * blob count fields, so the setters of those two also announce it when their change flips it.
 * EnhanceRect and IsEnhanceableRect read the fields directly, so callers see a new value as soon
 * as a setter stores it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;

using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using TubeContracts.IO;

using JalbeNix.ServiceRegistry;

namespace Brilato.Core.SystemSettings
{
    [ObsoleteFileName("TubeBase_DefectViewEnhancementConfiguration_nqSystemSettingsDefectViewEnhancement.xml")]
    [ObsoleteFileName("Core_DefectViewEnhancementConfiguration_nqSystemSettingsDefectViewEnhancement.xml")]
    // IMPLEMENTATION NOTE: UI expects this class to store the values entered by user without any additional flags or enabling values.
    [StoreIn(StoreIn.XmlDirectories)]
    public class DefectViewEnhancementSettings : ISettings, INotifyPropertyChanged, IDefectViewEnhancementSettings
    {
        /// <summary>
        /// Starts with an empty handler so the event is never null and NotifyPropertyChange can
        /// raise it without a check; subscribers added later run alongside it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { return; };

        public IEnumerable<SettingsType> Types
        {
            get { return new[] { SettingsType.DefectViewEnhancementSettings }; }
        }

        #region visual enhancement parameters

        /// <summary>
        /// Upper bound on a blob's width or height for IsEnhanceableRect; setting it to zero also
        /// turns VisualDefectViewEnhancementEnabled off.
        /// </summary>
        private int m_maximumBlobExtentForDefectViewEnhancementInPixel = 200;

        public int MaximumBlobSizeForDefectViewEnhancementInPixel
        {
            get => m_maximumBlobExtentForDefectViewEnhancementInPixel;
            set
            {
                // The bounds go to LimitValue before the change check, so both the comparison and
                // the stored value use the limited number rather than the raw input.
                value = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 500);
                if (value != m_maximumBlobExtentForDefectViewEnhancementInPixel)
                {
                    // The derived flag is read before the field changes so it can be compared
                    // afterwards. For example, going from 200 to 0 while the blob count is 3 flips
                    // it from true to false and raises two events: this property's and
                    // VisualDefectViewEnhancementEnabled's.
                    var oldVisualDefectViewEnhancementEnabled = VisualDefectViewEnhancementEnabled;
                    m_maximumBlobExtentForDefectViewEnhancementInPixel = value;
                    NotifyPropertyChange();
                    if (oldVisualDefectViewEnhancementEnabled != VisualDefectViewEnhancementEnabled)
                    {
                        NotifyPropertyChange(nameof(VisualDefectViewEnhancementEnabled));
                    }
                }
            }
        }

        public bool VisualDefectViewEnhancementEnabled
        {
            // True only when both the extent and the per-filter blob count are above zero; it has
            // no field of its own, so only those two setters announce its changes.
            get => m_maximumBlobExtentForDefectViewEnhancementInPixel > 0 && m_numberOfBlobsToEnhancePerBlobFilter > 0;
        }

        private int m_numberOfBlobsToEnhancePerBlobFilter = 3;

        public int NumberOfBlobsToEnhancePerBlobFilter
        {
            get => m_numberOfBlobsToEnhancePerBlobFilter;
            set
            {
                value = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 500);
                if (value != m_numberOfBlobsToEnhancePerBlobFilter)
                {
                    // Same before/after sampling as the extent setter: setting 0 when the count is
                    // 3 turns the derived flag off, and setting 3 when it is 0 turns it back on if
                    // the extent is positive.
                    var oldVisualDefectViewEnhancementEnabled = VisualDefectViewEnhancementEnabled;
                    m_numberOfBlobsToEnhancePerBlobFilter = value;
                    NotifyPropertyChange();
                    if (oldVisualDefectViewEnhancementEnabled != VisualDefectViewEnhancementEnabled)
                    {
                        NotifyPropertyChange(nameof(VisualDefectViewEnhancementEnabled));
                    }
                }
            }
        }

        private int m_enhancedRectangleThicknessInPixel = 3;

        public int EnhancedRectangleThicknessInPixel
        {
            get => m_enhancedRectangleThicknessInPixel;
            set
            {
                // The thickness does not affect VisualDefectViewEnhancementEnabled, so only this
                // property is announced.
                value = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 20);
                if (value != m_enhancedRectangleThicknessInPixel)
                {
                    m_enhancedRectangleThicknessInPixel = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Margin that EnhanceRect adds on every side of a blob rectangle.
        /// </summary>
        private int m_enhancedBlobRectangleExtentInPixel = 50;

        public int EnhancedBlobRectangleEnlargementInPixel
        {
            get => m_enhancedBlobRectangleExtentInPixel;
            set
            {
                value = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 1000);
                if (value != m_enhancedBlobRectangleExtentInPixel)
                {
                    m_enhancedBlobRectangleExtentInPixel = value;
                    NotifyPropertyChange();
                }
            }
        }

        private bool m_applyEnhancementAlsoInCaseOfBiggerDefects;

        public bool SuppressEnhancementInCaseOfBiggerDefects
        {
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

        private bool m_storeDefectAreas = true;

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
        /// Default flag set for stored borders is a subset of the ShowDefectBordersFor default,
        /// which adds Bit12 and Bit03.
        /// </summary>
        private nqDefectBlobFlags m_StoreDefectBordersFor = nqDefectBlobFlags.Bit13 | nqDefectBlobFlags.Bit04;

        public nqDefectBlobFlags StoreDefectBordersFor
        {
            get => m_StoreDefectBordersFor;
            set
            {
                if (value != m_StoreDefectBordersFor)
                {
                    m_StoreDefectBordersFor = value;
                    NotifyPropertyChange();
                }
            }
        }

        private nqDefectBlobFlags m_ShowDefectBordersFor = nqDefectBlobFlags.Bit13 | nqDefectBlobFlags.Bit12
                                    | nqDefectBlobFlags.Bit04 | nqDefectBlobFlags.Bit03;

        public nqDefectBlobFlags ShowDefectBordersFor
        {
            get => m_ShowDefectBordersFor;
            set
            {
                if (value != m_ShowDefectBordersFor)
                {
                    m_ShowDefectBordersFor = value;
                    NotifyPropertyChange();
                }
            }
        }

        private int m_MaxDefectBordersToShow = 10;

        public int MaxDefectBordersToShow
        {
            get => m_MaxDefectBordersToShow;
            set
            {
                // Negative counts become 0; unlike the setters that use LimitValue, there is no
                // upper limit.
                if (value < 0)
                    value = 0;
                if (value != m_MaxDefectBordersToShow)
                {
                    m_MaxDefectBordersToShow = value;
                    NotifyPropertyChange();
                }
            }
        }

        private bool m_generateDebugDefectAreaImages;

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

        private bool m_ShowClassificationText;

        public bool ShowClassificationText
        {
            get => m_ShowClassificationText;
            set
            {
                if (value != m_ShowClassificationText)
                {
                    m_ShowClassificationText = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Rectangle.Inflate grows the rectangle by the margin on each side, so with a margin of
        /// 50, (10, 10, 20, 20) becomes (-40, -40, 120, 120). Because the rectangle is passed by
        /// ref, the caller's own rectangle is changed.
        /// </summary>
        public void EnhanceRect(ref Rectangle defectBlobBoundingRect)
        {
            defectBlobBoundingRect.Inflate(m_enhancedBlobRectangleExtentInPixel, m_enhancedBlobRectangleExtentInPixel);
        }

        /// <summary>
        /// Either dimension within the limit is enough. With a limit of 200, a 300 x 150 rectangle
        /// qualifies because its height is 150, while a 300 x 250 rectangle does not.
        /// </summary>
        public bool IsEnhanceableRect(ref Rectangle defectBlobBoundingRect)
        {
            return defectBlobBoundingRect.Width <= m_maximumBlobExtentForDefectViewEnhancementInPixel
                       || defectBlobBoundingRect.Height <= m_maximumBlobExtentForDefectViewEnhancementInPixel;
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name when no argument is given; the
        /// derived flag is passed by name because it has no setter that could supply it.
        /// </summary>
        void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
