/*
 * Bundles what roll management needs: the ticket sources, job info, the loaded roll and an
 * inversion flag. The QLink-derived values come from an optional settings object and fall back to
 * fixed defaults when none is given.
 */
using JalbeNix.QLink.RollManagement;
using JalbeNix.QLink.UI;
using TubeContracts.Configuration;
using TubeContracts.QLink;
using TubeSystem.Workflow;

namespace JalbeNix.QLink
{
    public class RollManagementConfiguration
    {
        private IQLinkSettings m_QLinkConfig;

        public IRollTicketSources RollTicketSources { get; }
        public ProductionInfo JobInfo { get; }
        public IRollTicket LoadedRoll { get; }
        public string InputExpression => m_QLinkConfig == null ? string.Empty : m_QLinkConfig.InputExpression;
        /// <summary>
        /// Without settings this yields a one-element array holding an empty string, not an empty
        /// array.
        /// </summary>
        public string[] NamedGroups => m_QLinkConfig == null ? new[] { string.Empty } : m_QLinkConfig.NamedCaptureGroups;
        /// <summary>
        /// Without settings the input mode defaults to OCR.
        /// </summary>
        public QLinkExpressionInputMode RollInfoInputMode => m_QLinkConfig == null ? QLinkExpressionInputMode.OCR : m_QLinkConfig.RollInfoInputMode;
        /// <summary>
        /// The initializer is always overwritten by the constructor argument, whose default is also
        /// true.
        /// </summary>
        public bool LoadInverted { get; set; } = true;

        public RollManagementConfiguration(IRollTicketSources rollTicketQueues, ProductionInfo jobInfo, IRollTicket loadedRoll, bool loadInverted = true, IQLinkSettings qlinkConfig = null)
        {
            RollTicketSources = rollTicketQueues;
            JobInfo = jobInfo;
            LoadedRoll = loadedRoll;
            LoadInverted = loadInverted;

            m_QLinkConfig = qlinkConfig;
        }
    }
}
