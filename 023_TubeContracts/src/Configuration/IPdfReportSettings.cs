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
    }
}
