/*
 * Holds the display options for defects in the live view and gallery. Each property keeps a
 * backing field and raises a change notification only when the new value differs from the stored
 * one. A few pass the incoming value through LimitValue first, so both the comparison and the
 * stored value use the limited value. Properties marked XmlIgnore are kept out of XmlSerializer
 * output. Clone copies the current values into a private plain-property class through
 * AssignFromOther, and Types reports the one settings key this object answers to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace Brilato.Core
{

    /// <summary>
    /// StoreIn selects the application settings store for this object.
    /// </summary>
    [StoreIn(StoreIn.ApplicationSettings)]
    public class DefectViewSettings : NotifyPropertyChanged, ISettings, IDefectViewSettings, ICloneable
    {
        /// <summary>
        /// Fields without an initializer start at their type default: false for booleans and the
        /// zero value for the enums.
        /// </summary>
        private BackgroundOverlay m_BackgroundOverlay;
        private ForegroundOverlay m_ForegroundOverlay;
        private bool m_FreezeLiveViewDuringDefectsAfterGlowTime;
        private bool m_ManualDefectConfirmation;
        private bool m_ShowFullHeight;
        private bool m_LiveViewOverlaysEnabled;
        private GalleryDisplay m_LiveGalleryDisplay;
        private ScreenSplitting m_SplitScreen;
        private bool m_ShowLiveAverageImage;
        private AutoZoomMode m_AutoZoomMode;
        private bool m_DisplayInspectedAreaOnly;
        /// <summary>
        /// These initial values hold until a setter replaces them. The after glow time is in
        /// milliseconds, as its description states.
        /// </summary>
        private int m_DefectBlinkingOffTime = 250;
        private int m_DefectBlinkingOnTime = 250;
        private double m_DefectZoomFactor = 2.0;
        private double m_DefectOverlayOpacity = 1.0;
        private long m_DefectsAfterGlowTime = 2000;
        private int m_NumberOfRepeatsToShowInLiveView = 1;
        private int m_LiveGalleryLength = 5;
        private bool m_CanDropDefects = true;
        private bool m_DefectsOrderedInGallery = true;
        private Size m_GalleryImageDimensionsMM = new Size(40, 30);

        /// <summary>
        /// An equal value returns early, so listeners are notified only of real changes. The
        /// notification name must match the property name for bindings to update. nameof keeps that
        /// in step on rename, while the string literals used elsewhere must be edited by hand.
        /// </summary>
        public int DefectBlinkingOffTime
        {
            get => this.m_DefectBlinkingOffTime;
            set
            {
                if (value == this.m_DefectBlinkingOffTime)
                    return;
                this.m_DefectBlinkingOffTime = value;
                NotifyPropertyChange(nameof(DefectBlinkingOffTime));
            }
        }

        /// <summary>
        /// XmlIgnore keeps this value out of XmlSerializer output, so it is not written with the
        /// other settings.
        /// </summary>
        [XmlIgnore, Description("Show live average image for coarse inspection")]
        public bool ShowLiveAverageImage
        {
            get => m_ShowLiveAverageImage;
            set
            {
                if (value != m_ShowLiveAverageImage)
                {
                    m_ShowLiveAverageImage = value;
                    NotifyPropertyChange(nameof(ShowLiveAverageImage));
                }
            }
        }

        public int DefectBlinkingOnTime
        {
            get => this.m_DefectBlinkingOnTime;
            set
            {
                if (value == this.m_DefectBlinkingOnTime)
                    return;
                this.m_DefectBlinkingOnTime = value;
                this.NotifyPropertyChange("DefectBlinkingOnTime");
            }
        }

        /// <summary>
        /// Also excluded from XmlSerializer output, like ForegroundOverlay below.
        /// </summary>
        [XmlIgnore, Description("Only possible if screen is not splitted")]
        public BackgroundOverlay BackgroundOverlay
        {
            get => this.m_BackgroundOverlay;
            set
            {
                if (value == this.m_BackgroundOverlay)
                    return;
                this.m_BackgroundOverlay = value;
                this.NotifyPropertyChange("BackgroundOverlay");
            }
        }

        [XmlIgnore, Description("Only possible if screen is not splitted")]
        public ForegroundOverlay ForegroundOverlay
        {
            get => this.m_ForegroundOverlay;
            set
            {
                if (value == this.m_ForegroundOverlay)
                    return;
                this.m_ForegroundOverlay = value;
                this.NotifyPropertyChange("ForegroundOverlay");
            }
        }

        /// <summary>
        /// The backing field is m_SplitScreen, but the notification carries the property name
        /// ScreenSplitting.
        /// </summary>
        [Description("Live Screen splitting")]
        public ScreenSplitting ScreenSplitting
        {
            get => this.m_SplitScreen;
            set
            {
                if (value == this.m_SplitScreen)
                    return;
                this.m_SplitScreen = value;
                this.NotifyPropertyChange("ScreenSplitting");
            }
        }

        [XmlIgnore, Description("Show full image height (debugging for CoarseInspection)")]
        public bool ShowFullHeight
        {
            get => this.m_ShowFullHeight;
            set
            {
                if (value == this.m_ShowFullHeight)
                    return;
                this.m_ShowFullHeight = value;
                this.NotifyPropertyChange("ShowFullHeight");
            }
        }

        /// <summary>
        /// The value is limited to 0..10000 before the comparison. With that range, 15000 becomes
        /// 10000, and if 10000 is already stored, nothing is notified.
        /// </summary>
        [Description("Defect after glow time in milliseconds [0..10000]")]
        public long DefectsAfterGlowTime
        {
            get => this.m_DefectsAfterGlowTime;
            set
            {
                value = value.LimitValue(0, 10000);
                if (value == this.m_DefectsAfterGlowTime)
                    return;
                this.m_DefectsAfterGlowTime = value;
                this.NotifyPropertyChange("DefectsAfterGlowTime");
            }
        }

        /// <summary>
        /// The backing field is m_LiveViewOverlaysEnabled, while the notification uses
        /// LaneOverlaysEnabled. The reversed operand order in the comparison has the same effect as
        /// in the other setters.
        /// </summary>
        [Description("Show overlays for disabled and waste lanes on live image.")]
        public bool LaneOverlaysEnabled
        {
            get => m_LiveViewOverlaysEnabled;
            set
            {
                if (this.m_LiveViewOverlaysEnabled == value)
                    return;
                this.m_LiveViewOverlaysEnabled = value;
                this.NotifyPropertyChange("LaneOverlaysEnabled");
            }
        }

        [Description("Where to display gallery")]
        public GalleryDisplay LiveGalleryDisplay
        {
            get => this.m_LiveGalleryDisplay;
            set
            {
                if (value == this.m_LiveGalleryDisplay)
                    return;
                this.m_LiveGalleryDisplay = value;
                this.NotifyPropertyChange("LiveGalleryDisplay");
            }
        }

        /// <summary>
        /// The equality check uses the field directly, and the notification uses nameof.
        /// </summary>
        [Description("If true, each defect will stay at its position until it is removed, if false the last defect will be always on top")]
        public bool DefectsOrderedInGallery
        {
            get => m_DefectsOrderedInGallery;
            set
            {
                if (value == m_DefectsOrderedInGallery)
                    return;
                m_DefectsOrderedInGallery = value;
                NotifyPropertyChange(nameof(DefectsOrderedInGallery));
            }
        }

        /// <summary>
        /// The value is limited to 1..20 before the comparison, so zero or negative input never
        /// reaches the field. The default is 5.
        /// </summary>
        [Description("Number of defects to show in gallery")]
        public int LiveGalleryLength
        {
            get => this.m_LiveGalleryLength;
            set
            {
                value = value.LimitValue(1, 20);
                if (value == this.m_LiveGalleryLength)
                    return;
                this.m_LiveGalleryLength = value;
                this.NotifyPropertyChange("LiveGalleryLength");
            }
        }

        /// <summary>
        /// Size equality compares width and height, so a change to either one alone still notifies.
        /// No limit is applied.
        /// </summary>
        public Size GalleryImageDimensionsMM
        {
            get => m_GalleryImageDimensionsMM;
            set
            {
                if (value == m_GalleryImageDimensionsMM)
                    return;
                m_GalleryImageDimensionsMM = value;
                NotifyPropertyChange(nameof(GalleryImageDimensionsMM));
            }
        }

        /// <summary>
        /// No limit is applied, so zero or negative values are stored as given.
        /// </summary>
        [Description("Number of repeats visible in strobe window")]
        public int NumberOfRepeatsToShowInLiveView
        {
            get => this.m_NumberOfRepeatsToShowInLiveView;
            set
            {
                if (value == this.m_NumberOfRepeatsToShowInLiveView)
                    return;
                this.m_NumberOfRepeatsToShowInLiveView = value;
                this.NotifyPropertyChange("NumberOfRepeatsToShowInLiveView");
            }
        }

        /// <summary>
        /// Defaults to true, as does DefectsOrderedInGallery.
        /// </summary>
        [Description("Allow dropping of defective frames if current frame is already defective")]
        public bool CanDropDefects
        {
            get => this.m_CanDropDefects;
            set
            {
                if (value == this.m_CanDropDefects)
                    return;
                this.m_CanDropDefects = value;
                this.NotifyPropertyChange("CanDropDefects");
            }
        }

        public bool FreezeLiveViewDuringDefectsAfterGlowTime
        {
            get => this.m_FreezeLiveViewDuringDefectsAfterGlowTime;
            set
            {
                if (value == this.m_FreezeLiveViewDuringDefectsAfterGlowTime)
                    return;
                this.m_FreezeLiveViewDuringDefectsAfterGlowTime = value;
                this.NotifyPropertyChange("FreezeLiveViewDuringDefectsAfterGlowTime");
            }
        }

        public bool ManualDefectConfirmation
        {
            get => this.m_ManualDefectConfirmation;
            set
            {
                if (value == this.m_ManualDefectConfirmation)
                    return;
                this.m_ManualDefectConfirmation = value;
                this.NotifyPropertyChange("ManualDefectConfirmation");
            }
        }

        /// <summary>
        /// The value is limited to 0..1 before the exact double comparison. The default is 1.0.
        /// </summary>
        public double DefectOverlayOpacity
        {
            get => m_DefectOverlayOpacity;
            set
            {
                value = value.LimitValue(0, 1);
                if (value == m_DefectOverlayOpacity)
                    return;
                m_DefectOverlayOpacity = value;
                NotifyPropertyChange(nameof(DefectOverlayOpacity));
            }
        }

        #region SL

        /// <summary>
        /// Notifies inside the if, rather than returning early, with the same effect.
        /// </summary>
        public AutoZoomMode AutoZoomMode
        {
            get => m_AutoZoomMode;
            set
            {
                if (value != m_AutoZoomMode)
                {
                    m_AutoZoomMode = value;
                    NotifyPropertyChange(nameof(AutoZoomMode));
                }
            }
        }

        public bool DisplayInspectedAreaOnly
        {
            get => m_DisplayInspectedAreaOnly;
            set
            {
                if (value != m_DisplayInspectedAreaOnly)
                {
                    m_DisplayInspectedAreaOnly = value;
                    NotifyPropertyChange(nameof(DisplayInspectedAreaOnly));
                }
            }
        }

        /// <summary>
        /// The value is limited to 1..10 before the comparison. The default is 2.0.
        /// </summary>
        public double DefectZoomFactor
        {
            get => m_DefectZoomFactor;
            set
            {
                value = value.LimitValue(1, 10);
                if (m_DefectZoomFactor != value)
                {
                    m_DefectZoomFactor = value;
                    NotifyPropertyChange(nameof(DefectZoomFactor));
                }
            }

        }
        #endregion
        /// <summary>
        /// Returns a CloneableDefectViewSettings, not a DefectViewSettings. The copy therefore has
        /// no notifications and no limits, and changing it does not touch this object.
        /// </summary>
        public object Clone()
        {
            CloneableDefectViewSettings cloneableDefectViewSettings = new CloneableDefectViewSettings();
            this.AssignFromOther((object)cloneableDefectViewSettings);
            return (object)cloneableDefectViewSettings;
        }

        /// <summary>
        /// Builds a new one-element array on every read.
        /// </summary>
        public IEnumerable<SettingsType> Types => new SettingsType[] { SettingsType.VI_DEFECT_VIEW };
        /// <summary>
        /// Mirrors IDefectViewSettings with plain auto-properties. Values set here bypass the
        /// limits and notifications of the outer class.
        /// </summary>
        private sealed class CloneableDefectViewSettings : BaseSettingsClone, IDefectViewSettings
        {
            public AutoZoomMode AutoZoomMode { get; set; }
            public BackgroundOverlay BackgroundOverlay { get; set; }
            public int DefectBlinkingOffTime { get; set; }
            public int DefectBlinkingOnTime { get; set; }
            public double DefectOverlayOpacity { get; set; }
            public long DefectsAfterGlowTime { get; set; }
            public double DefectZoomFactor { get; set; }
            public ForegroundOverlay ForegroundOverlay { get; set; }
            public bool FreezeLiveViewDuringDefectsAfterGlowTime { get; set; }
            public bool LaneOverlaysEnabled { get; set; }
            public GalleryDisplay LiveGalleryDisplay { get; set; }
            public bool DefectsOrderedInGallery { get; set; }
            public int LiveGalleryLength { get; set; }
            public bool ManualDefectConfirmation { get; set; }
            public int NumberOfRepeatsToShowInLiveView { get; set; }
            public bool ShowFullHeight { get; set; }
            public ScreenSplitting ScreenSplitting { get; set; }
            public bool CanDropDefects { get; set; }
            public bool ShowLiveAverageImage { get; set; }
            public bool DisplayInspectedAreaOnly { get; set; }
            public Size GalleryImageDimensionsMM { get; set; }
        }
    }
}
