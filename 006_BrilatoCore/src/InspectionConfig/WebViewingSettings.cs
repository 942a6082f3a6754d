using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using TubeContracts;
using TubeContracts.Configuration;

namespace Brilato.Core.InspectionConfig
{
    /// <summary>
    /// Implementation of IWebViewingSettings;
    /// </summary>
    [JalbeNix.ServiceRegistry.StoreIn(TubeContracts.IO.StoreIn.SystemDatabase)]
    public class WebViewingSettings : nqWebViewingSettings, IWebViewingSettings, ICloneable
    {
        /// <summary>
        /// A new instance starts on the "NORMAL" set, so the pass-through properties below read and
        /// write that set until the key is changed.
        /// </summary>
        public WebViewingSettings()
        {
            SelectedSettingsKey = "NORMAL";
        }
        public override IEnumerable<SettingsType> Types
        {
            get { return new[] { SettingsType.WebViewingSettings }; }
        }

        /// <summary>
        /// Goes through the dictionary indexer, so an unknown name behaves as the indexer does for
        /// a missing key.
        /// </summary>
        public IWebViewingUserSettings GetSettings(string name)
        {
            return this[name];
        }

        public IEnumerable<IWebViewingUserSettings> AllSettings
        {
            get { return Values; }
        }

        /// <summary>
        /// Held on this object rather than in a named set, so it is the same in every viewing mode
        /// and is copied separately in AssignAs.
        /// </summary>
        bool m_AllowAlt1WebViewing;
        /// <summary>
        /// Retrieves or sets a value indicating whether this instance is allow alt1 web viewing.
        /// </summary>
        public bool AllowAlt1WebViewing
        {
            get { return m_AllowAlt1WebViewing; }
            set
            {
                // Raises the change only on a real change; assigning the same value does not
                // notify listeners.
                if (value != m_AllowAlt1WebViewing)
                {
                    m_AllowAlt1WebViewing = value;
                    NotifyPropertyChange("AllowAlt1WebViewing");
                }
            }
        }

        #region for backwards compatibility writing can be done forward important only to read. Is included because of serialization
        /// <summary>
        /// Retrieves or sets a value indicating whether this <see cref="WebViewingSettings"/> is encoder direction inverted.
        /// </summary>
        [XmlIgnore]
        public bool InvertEncoderDirection
        {
            // These properties are [XmlIgnore] and act on the currently selected set, so they are
            // not serialized at this level. Switching SelectedSettingsKey changes what they
            // return.
            get { return SelectedSettingsSet.InvertEncoderDirection; }
            set { SelectedSettingsSet.InvertEncoderDirection = value; }
        }
        
        /// <summary>
        /// Retrieves or sets a value indicating whether [mirrored left right].
        /// </summary>
        [XmlIgnore]
        public bool MirrorLeftRight
        {
            get { return SelectedSettingsSet.MirrorLeftRight; }
            set { SelectedSettingsSet.MirrorLeftRight = value; }
        }
        
        /// <summary>
        /// Retrieves or sets a value indicating whether [mirrored up down].
        /// </summary>
        [XmlIgnore]
        public bool MirrorUpDown
        {
            get { return SelectedSettingsSet.MirrorUpDown; }
            set { SelectedSettingsSet.MirrorUpDown = value; }
        }
        
        /// <summary>
        /// Retrieves or sets a value indicating whether [rotate live image by 180 degree].
        /// </summary>
        [XmlIgnore]
        public bool RotateLiveImage
        {
            get { return SelectedSettingsSet.RotateLiveImage; }
            set { SelectedSettingsSet.RotateLiveImage = value; }
        }

        /// <summary>
        /// Retrieves or sets a value indicating whether the traversing camera is mirrored left right.
        /// </summary>
        [XmlIgnore]
        public bool TraversingCameraMirrorLeftRight
        {
            get { return SelectedSettingsSet.TraversingCameraMirrorLeftRight; }
            set { SelectedSettingsSet.TraversingCameraMirrorLeftRight = value; }
        }

        /// <summary>
        /// Retrieves or sets a value indicating whether the traversing camera is mirrored up down.
        /// </summary>
        [XmlIgnore]
        public bool TraversingCameraMirrorUpDown
        {
            get { return SelectedSettingsSet.TraversingCameraMirrorUpDown; }
            set { SelectedSettingsSet.TraversingCameraMirrorUpDown = value; }
        }

        /// <summary>
        /// Retrieves or sets a value indicating whether the traversing camera has opposite x orientations.
        /// </summary>
        [XmlIgnore]
        public bool TraversingCameraOppositeXOrientations
        {
            get { return SelectedSettingsSet.TraversingCameraOppositeXOrientations; }
            set { SelectedSettingsSet.TraversingCameraOppositeXOrientations = value; }
        }

        /// <summary>
        /// Retrieves or sets a value indicating whether the traversing camera has opposite y orientations.
        /// </summary>
        [XmlIgnore]
        public bool TraversingCameraOppositeYOrientations 
        {
            get { return SelectedSettingsSet.TraversingCameraOppositeYOrientations; }
            set { SelectedSettingsSet.TraversingCameraOppositeYOrientations = value; }
        }
        #endregion

        /// <summary>
        /// Only SystemDatabase assignments copy the flag and make sure both named sets exist. Other
        /// targets stop after the base assignment.
        /// </summary>
        public override void AssignAs(object source, TubeContracts.IO.StoreIn storeIn)
        {
            base.AssignAs(source, storeIn);
            if (storeIn != TubeContracts.IO.StoreIn.SystemDatabase)
            {
                return;
            }

            var sourceSettings = source as WebViewingSettings;
            if (sourceSettings != null)
            {
                AllowAlt1WebViewing = sourceSettings.AllowAlt1WebViewing;
                // Run after the base copy so that sets brought over from the source are kept and
                // only missing ones are created with defaults.
                CreateSettingsSet("NORMAL");
                CreateSettingsSet("ALT1");
            }
        }

        /// <summary>
        /// Adds an empty set under the name only if it is absent, so repeated calls neither replace
        /// nor reset an existing set.
        /// </summary>
        private void CreateSettingsSet(string name)
        {
            if (!ContainsKey(name))
            {
                var settingsSet = new nqWebViewingSetting();
                Add(name, settingsSet);
            }
        }

        /// <summary>
        /// The clone is a flat property copy made by reflection and holds no named sets. It has no
        /// link to this object, so later changes here do not reach it.
        /// </summary>
        public object Clone()
        {
            var clone = new ClonabeWebViewingSettings();
            AuxiliaryFunctions.Reflection.AssignFromOther(this, clone);
            return clone;
        }

        private class ClonabeWebViewingSettings : JalbeNix.ServiceRegistry.BaseSettingsClone, IWebViewingSettings
        {
            public string SelectedSettingsKey { get; set; }
            public bool AllowAlt1WebViewing { get; set; }
            public bool InvertEncoderDirection { get; set; }
            public bool MirrorLeftRight { get; set; }
            public bool MirrorUpDown { get; set; }
            public bool RotateLiveImage { get; set; }
            public bool TraversingCameraMirrorLeftRight { get; set; }
            public bool TraversingCameraMirrorUpDown { get; set; }
            public bool TraversingCameraOppositeXOrientations { get; set; }
            public bool TraversingCameraOppositeYOrientations { get; set; }
            /// <summary>
            /// The clone carries no user settings: it enumerates as empty, and GetSettings throws
            /// NotSupportedException.
            /// </summary>
            public IEnumerable<IWebViewingUserSettings> AllSettings { get { return Enumerable.Empty<IWebViewingUserSettings>(); } }
            public IWebViewingUserSettings GetSettings(string name)
            {
                throw new NotSupportedException();
            }
        }
    }
}
