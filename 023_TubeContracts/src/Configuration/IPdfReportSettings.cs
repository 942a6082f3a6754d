using System.Collections.Generic;

namespace TubeContracts.Configuration
{
    /// <summary>
    /// Settings of the roll report; the operators entered last come first.
    /// </summary>
    public interface IPdfReportSettings
    {
        IList<string> RecentOperators { get; }
        string CurrentOperator { get; }
        bool AskToCreateAfterReset { get; set; }
        /// <summary>A roll reset makes the report without asking.</summary>
        bool AutomaticallyCreateReportOnRollReset { get; set; }
        /// <summary>Reports are made in make-ready too (not only in production).</summary>
        bool CreateInMakeReady { get; set; }
    }
}
