using System.Collections.Generic;
using System.ComponentModel;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;

namespace JalbeNix.InspectionFeatureLogic.Configuration
{
    /// <summary>
    /// Settings of the text inspection zones (SettingsType.TextInspection): the zone settings of
    /// the first generation, plus whether the detected corners are drawn and whether the live image
    /// is blurred before the registration.
    /// </summary>
    [StoreIn(StoreIn.VersionControlled)]
    public class TextInspectionSettings : ZoneInspectionSettingsGeneration0, ITextInspectionSettings
    {
        private bool m_showCorners;
        private bool m_blurFirst;

        public override IEnumerable<SettingsType> Types => new[] { SettingsType.TextInspection };

        [Description("If set, the detected corners are drawn into the overlay.")]
        public bool ShowCorners
        {
            get { return m_showCorners; }
            set
            {
                if (value != m_showCorners)
                {
                    m_showCorners = value;
                    NotifyPropertyChange(nameof(ShowCorners));
                }
            }
        }

        [Description("If set, the live image is blurred before it is registered.")]
        public bool BlurFirst
        {
            get { return m_blurFirst; }
            set
            {
                if (value != m_blurFirst)
                {
                    m_blurFirst = value;
                    NotifyPropertyChange(nameof(BlurFirst));
                }
            }
        }
    }
}
