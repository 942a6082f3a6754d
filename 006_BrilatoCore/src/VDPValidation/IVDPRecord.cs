/*
 * Describes a record keyed by a code value that wraps an input record and collects results. The
 * results can be cleared, listed by type and id, and counted as good per type or id, with flags
 * for any defect or good.
 */
using System.Collections.Generic;
using TubeContracts.Inspection;

namespace Brilato.Core.VDPValidation
{

    public interface IVDPRecord
    {
        string CodeValue { get; }
        object InputRecord { get; set; }
        int ResultCount { get; }
        IVDPResult ResultRecord { get; }
        IEnumerable<IVDPResult> ResultRecords { get; }
        bool HasDefect { get; }
        bool HasGood { get; }

        void AddResult(IVDPResult res);
        void ClearResults();
        int GetGoodResultCount(string type);
        int GetGoodResultCount(string type, int id);
        IEnumerable<int> GetResultIDs(string type);
        IEnumerable<IVDPResult> GetResultRecords(string type);
        IEnumerable<IVDPResult> GetResultRecords(string type, int id);
        IEnumerable<string> GetResultTypes();
    }

}
