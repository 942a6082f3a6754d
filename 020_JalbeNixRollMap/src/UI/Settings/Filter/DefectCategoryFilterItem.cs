/*
 * Holds one defect category's filter state for the roll map: whether it is shown, its colour, and
 * whether it is selected in the ordering list. Each setter raises a change notification only when
 * the value really changes. Clone and the text form carry only the category and its settings.
 */
using System.Windows.Media;
using TubeContracts.Enums.Inspection;
using TubeContracts.Inspection;
using TubeContracts.Pattern;

namespace JalbeNix.RollMap.UI.Settings.Filter
{
    /// <summary>
    /// One defect category of the roll-map filter: shown or not, in its colour.
    /// </summary>
    public class DefectCategoryFilterItem : NotifyPropertyChanged, IDefectCategoryFilterItem
    {
        /// <summary>
        /// New items start enabled and red, including items made by the parameterless constructor
        /// before deserialisation fills them.
        /// </summary>
        private bool m_Enabled = true;
        private Color m_Color = Colors.Red;
        private bool m_IsSelected;

        /// <summary>For the XML deserializer.</summary>
        public DefectCategoryFilterItem()
        {
        }

        public DefectCategoryFilterItem(DefectCategory defectCategory)
        {
            DefectCategory = defectCategory;
        }

        public DefectCategory DefectCategory { get; set; }

        public bool Enabled
        {
            get => m_Enabled;
            set { if (m_Enabled != value) { m_Enabled = value; NotifyPropertyChange(); } }
        }

        public Color Color
        {
            get => m_Color;
            set { if (m_Color != value) { m_Color = value; NotifyPropertyChange(); } }
        }

        /// <summary>Selected in the ordering dialog; no settings change.</summary>
        public bool IsSelected
        {
            get => m_IsSelected;
            set { if (m_IsSelected != value) { m_IsSelected = value; NotifyPropertyChange(); } }
        }

        /// <summary>
        /// The result is the category followed by ": on" or ": off", taken from Enabled.
        /// </summary>
        public string ToHumanReadableText() => $"{DefectCategory}: {(Enabled ? "on" : "off")}";

        /// <summary>
        /// IsSelected is not copied, so a clone always starts unselected.
        /// </summary>
        public object Clone() => new DefectCategoryFilterItem(DefectCategory) { Enabled = Enabled, Color = Color };

        public override string ToString() => ToHumanReadableText();
    }
}
