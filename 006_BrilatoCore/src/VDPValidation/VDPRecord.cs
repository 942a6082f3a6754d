/*
 * Collects validation results for one code record, built either around an input object with a
 * callback that supplies the code, or around a single result whose Data becomes the code. Results
 * live in a list and are filtered by type name and ID through deferred LINQ, so a query enumerated
 * later sees results added or cleared since.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TubeContracts.Inspection;

namespace Brilato.Core.VDPValidation
{
    internal class VDPRecord : IVDPRecord
    {
        public VDPRecord(object baseRecord, Func<string> getCodeValue)
        {
            InputRecord = baseRecord;
            m_GetCodeValue = getCodeValue;
        }

        public VDPRecord(IVDPResult result)
        {
            m_Code = result.Data;
            m_Results.Add(result);
        }

        /// <summary>
        /// The callback, when present, runs on every access and takes precedence over the stored
        /// code.
        /// </summary>
        public string CodeValue => m_GetCodeValue != null ? m_GetCodeValue() : m_Code;

        /// <summary>
        /// HasDefect and HasGood can both be true, and both are false when there are no results.
        /// </summary>
        public bool HasDefect => m_Results.Exists(x => x.IsDefect);

        public bool HasGood => m_Results.Exists(x => !x.IsDefect);

        public void AddResult(IVDPResult res)
        {
            m_Results.Add(res);
        }

        public void ClearResults()
        {
            m_Results.Clear();
        }

        public object InputRecord { get; set; }

        public IEnumerable<IVDPResult> ResultRecords => m_Results;

        /// <summary>
        /// Null unless exactly one result is held.
        /// </summary>
        public IVDPResult ResultRecord => m_Results.Count == 1 ? m_Results[0] : null;

        public int ResultCount => m_Results.Count;

        public IEnumerable<IVDPResult> GetResultRecords(string type)
        {
            return ResultRecords.Where(x => x.TypeName == type);
        }

        public IEnumerable<IVDPResult> GetResultRecords(string type, int id)
        {
            return ResultRecords.Where(x => x.ID == id && x.TypeName == type);
        }

        public IEnumerable<string> GetResultTypes()
        {
            return m_Results.Select(x => x.TypeName).Distinct();
        }

        /// <summary>
        /// Unlike GetResultTypes this keeps duplicates, so an ID appears once per matching result.
        /// </summary>
        public IEnumerable<int> GetResultIDs(string type)
        {
            return m_Results.Where(x => x.TypeName == type).Select(x => x.ID);
        }

        public int GetGoodResultCount(string type)
        {
            return GetResultRecords(type).Where(x => !x.IsDefect).Count();
        }

        public int GetGoodResultCount(string type, int id)
        {
            return GetResultRecords(type, id).Where(x => !x.IsDefect).Count();
        }

        private Func<string> m_GetCodeValue;

        private List<IVDPResult> m_Results = new List<IVDPResult>();

        private string m_Code = null;
    }
}
