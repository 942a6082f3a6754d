using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Pattern;

namespace JalbeNix.PdfReport.Settings
{
    /// <summary>
    /// Settings of the PDF roll report: the header's company and address, the machine number, the
    /// operators (the one entered last comes first) and when a report is made after a roll reset.
    /// </summary>
    [StoreIn(StoreIn.System)]
    public class PdfReportSettings : NotifyPropertyChanged, ISettings, IPdfReportSettings
    {
        private string m_CompanyName;
        private string m_AddressLine1;
        private string m_AddressLine2;
        private string m_AddressLine3;
        private string m_MachineNumber;
        private ObservableCollection<string> m_RecentOperators = new ObservableCollection<string>();
        private bool m_AskToCreateAfterReset;
        private bool m_AutomaticallyCreateReportOnRollReset;
        private bool m_CreateInMakeReady;

        public string CompanyName
        {
            get => m_CompanyName;
            set => SetProperty(ref m_CompanyName, value);
        }

        public string AddressLine1
        {
            get => m_AddressLine1;
            set => SetProperty(ref m_AddressLine1, value);
        }

        public string AddressLine2
        {
            get => m_AddressLine2;
            set => SetProperty(ref m_AddressLine2, value);
        }

        public string AddressLine3
        {
            get => m_AddressLine3;
            set => SetProperty(ref m_AddressLine3, value);
        }

        public string MachineNumber
        {
            get => m_MachineNumber;
            set => SetProperty(ref m_MachineNumber, value);
        }

        /// <summary>
        /// The operators entered so far, the current one first.
        /// </summary>
        public ObservableCollection<string> RecentOperators
        {
            get => m_RecentOperators;
            set => SetProperty(ref m_RecentOperators, value);
        }

        IList<string> IPdfReportSettings.RecentOperators => RecentOperators;

        /// <summary>
        /// The operator entered last; null while none is.
        /// </summary>
        public string CurrentOperator => RecentOperators?.FirstOrDefault();

        /// <summary>
        /// After a roll reset the operator is asked whether to create the report.
        /// </summary>
        public bool AskToCreateAfterReset
        {
            get => m_AskToCreateAfterReset;
            set => SetProperty(ref m_AskToCreateAfterReset, value);
        }

        /// <summary>
        /// After a roll reset the report is created without asking (before AskToCreateAfterReset).
        /// </summary>
        public bool AutomaticallyCreateReportOnRollReset
        {
            get => m_AutomaticallyCreateReportOnRollReset;
            set => SetProperty(ref m_AutomaticallyCreateReportOnRollReset, value);
        }

        /// <summary>
        /// Reports are also made for rolls reset in make-ready (QLink workflow, not in production).
        /// </summary>
        public bool CreateInMakeReady
        {
            get => m_CreateInMakeReady;
            set => SetProperty(ref m_CreateInMakeReady, value);
        }

        IEnumerable<SettingsType> ISettings.Types
        {
            get
            {
                yield return SettingsType.PdfReport;
            }
        }
    }
}
