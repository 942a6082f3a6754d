/*
 * Provides the HR defect recipe values that IHRDefectInspectionRecipe requires by forwarding every
 * get and set to SelectedSettingsSet from the base settings class. Nothing is stored in this
 * class. Each access reads or writes whichever set is selected at that moment, so switching the
 * selection changes what these properties return.
 */
using System.Xml.Serialization;
using AuxiliaryFunctions;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Resources;


namespace Brilato.Core.InspectionConfig
{
    public class nqHRDefectInspectionMatrixSettings : nqBaseInspectionSettings<nqHRDefectInspectionSettingMatrix>, IHRDefectInspectionRecipe
    {
        /// <summary>
        /// XmlIgnore stops XmlSerializer from writing this forwarded value as an element of its
        /// own; the value lives only in the selected set.
        /// </summary>
        [XmlIgnore]
        public int MinDensityInPercent
        {
            get
            {
                return SelectedSettingsSet.MinDensityInPercent;
            }
            set
            {
                SelectedSettingsSet.MinDensityInPercent = value;
            }
        }
        [XmlIgnore]
        public int MinHeight
        {
            get
            {
                return SelectedSettingsSet.MinHeight;
            }
            set
            {
                SelectedSettingsSet.MinHeight = value;
            }
        }

        [XmlIgnore]
        public int MinWidth
        {
            get
            {
                return SelectedSettingsSet.MinWidth;
            }
            set
            {
                SelectedSettingsSet.MinWidth = value;
            }
        }

        [XmlIgnore]
        public int SplashLength
        {
            get
            {
                return SelectedSettingsSet.SplashLength;
            }
            set
            {
                SelectedSettingsSet.SplashLength = value;
            }
        }
        [XmlIgnore]
        public int SplashLengthX
        {
            get
            {
                return SelectedSettingsSet.SplashLengthX;
            }
            set
            {
                SelectedSettingsSet.SplashLengthX = value;
            }
        }

        /// <summary>
        /// Only the currently selected set receives the call to load defaults for recipeKey.
        /// </summary>
        public void SetRecipeDefaultValues(string recipeKey)
        {
            SelectedSettingsSet.SetRecipeDefaultValues(recipeKey);
        }
    }
}
