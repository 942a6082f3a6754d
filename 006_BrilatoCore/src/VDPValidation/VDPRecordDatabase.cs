/*
 * Keeps an in-memory table of code values, keyed by the text of one CSV column, and grades
 * inspection results against it. LoadFile reads the CSV once and fills the table through AddRange,
 * setting aside rows whose code repeats. AddResult then matches each incoming result by its Data
 * string, picks a VDPAddResult, and stores a clone on the matching record or on a new record.
 * RegisterType supplies the type and zone pairs that GoodResults and BadResults check against
 * RequiredOccurences. All members that touch the shared collections take m_Lock.
 */
using CsvHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LoggerNameSpace = NLog;
using InspectionContractsNameSpace = TubeContracts.Inspection;
using System.Reflection;
using System.Collections;

namespace Brilato.Core.VDPValidation
{
    public class VDPRecordDatabase<RecordType>
    {
        private static LoggerNameSpace.Logger log = LoggerNameSpace.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Maps the code value (CSV data column, or a result's Data) to its record; holds both file
        /// rows and entries created from unmatched results.
        /// </summary>
        private Dictionary<string, IVDPRecord> m_Records = new Dictionary<string, IVDPRecord>();
        private HashSet<string> m_Types = new HashSet<string>();
        /// <summary>
        /// Pairs of type name and zone ID, used when EvaluatePerZone is set; m_Types holds just the
        /// names for the other mode.
        /// </summary>
        private HashSet<(string, int)> m_TypeIDs = new HashSet<(string, int)>();
        private HashSet<string> m_Rolls = new HashSet<string>();
        /// <summary>
        /// Rows whose code value was already in m_Records; the first row with that code wins and
        /// later ones are listed here.
        /// </summary>
        private List<RecordType> m_DuplicateInputs = new List<RecordType>();
        private object m_Lock = new object(); // Lock for thread safety
        private string[] m_InputHeaders;
        private string m_DataColumn;

        public int RollCount => m_Rolls.Count;

        public int RecordCount => m_Records.Count;

        public IEnumerable<string> InputHeaders => m_InputHeaders;
        public string InputDataColumn => m_DataColumn;

        /// <summary>
        /// Copied to an array inside the lock, so callers get a snapshot that later AddResult calls
        /// don't change.
        /// </summary>
        public IEnumerable<IVDPRecord> GoodResults { get {
                lock (m_Lock) {
                    return m_Records.Where(s => IsGoodRecord(s.Value)).Select(s => s.Value).ToArray();
                }
            } }

        public IEnumerable<IVDPRecord> BadResults { get {
                lock (m_Lock) {
                    return m_Records.Where(s => IsBadRecord(s.Value)).Select(s => s.Value).ToArray();
                }
            } }

        /// <summary>
        /// Entries with no stored results at all, whatever their type or zone.
        /// </summary>
        public IEnumerable<IVDPRecord> Missing { get {
                lock (m_Lock) {
                    return m_Records.Where(s => s.Value.ResultCount == 0).Select(s => s.Value).ToArray();
                }
            } }

        public IEnumerable<RecordType> DuplicateInputs => m_DuplicateInputs;
        public int DuplicateInputCount => m_DuplicateInputs.Count;

        /// <summary>
        /// Exact count of good results each registered type (or type and zone) needs for a record
        /// to count as good.
        /// </summary>
        public int RequiredOccurences { get; set; } = 1;
        public bool EvaluatePerZone { get; set; } = true;
        public bool MustExist { get; set; } = true;

        public bool Loaded { get; private set; } = false;

        /// <summary>
        /// Registering the same pair twice has no effect, since both collections are sets.
        /// </summary>
        public void RegisterType(string type, int id) { 
            lock (m_Lock) {
                m_Types.Add(type);
                m_TypeIDs.Add((type, id));
            }
        }

        /// <summary>
        /// Returns at once once Loaded is set; Clear resets it so a file can be loaded again.
        /// </summary>
        public void LoadFile(InspectionContractsNameSpace.IDatabaseZoneSetting settings) {
            if (Loaded)
                return;
            using (var reader = new StreamReader(settings.DatabaseFile)) {
                using (var csv = new CsvReader(reader, System.Globalization.CultureInfo.InvariantCulture)) {
                    csv.Configuration.Delimiter = settings.Delimiter;
                    // Only the first character of the Escape setting is used; an empty setting
                    // keeps the CsvHelper default.
                    if (settings.Escape.Length > 0)
                        csv.Configuration.Escape = settings.Escape[0];
                    csv.Configuration.HasHeaderRecord = true;
                    // The first Read fetches the header row, which ReadHeader then parses into
                    // HeaderRecord.
                    if (!csv.Read())
                        throw new ArgumentException("Couldn't read CSV Header");

                    csv.ReadHeader();

                    m_DataColumn = settings.DataColumn;
                    m_InputHeaders = csv.Context.HeaderRecord;
                    if (!m_InputHeaders.Contains(m_DataColumn))
                        throw new ArgumentException($"File doesn't contain required data column '{m_DataColumn}'");
                    var records = csv.GetRecords<RecordType>();
                    AddRange(records, settings.DataColumn);
                }
            }
            Loaded = true;
        }

        /// <summary>
        /// Gives one result a VDPAddResult, calls onDefect when that result is not GoodFirst, and
        /// stores a clone of the result.
        /// </summary>
        public InspectionContractsNameSpace.VDPAddResult AddResult(InspectionContractsNameSpace.IVDPResult result, Action onDefect) {
            lock (m_Lock) {
                m_Rolls.Add(result.RollTicket.RollUniqueID);

                if (m_Records.TryGetValue(result.Data, out IVDPRecord record)) {
                    try {
                        int count = 0;
                        // A record with no InputRecord was created from an earlier unmatched
                        // result, so under MustExist it stays bad.
                        if (MustExist && record.InputRecord == null) {
                            return result.DatabaseResult = InspectionContractsNameSpace.VDPAddResult.BadResult; // Hat keinen match in der Datenbank
                        }
                        else if (EvaluatePerZone && (count = record.GetGoodResultCount(result.TypeName, result.ID)) > 0 || !EvaluatePerZone && (count = record.GetGoodResultCount(result.TypeName)) > 0) {
                            // With RequiredOccurences 1 and one good result already stored, 1 < 1
                            // fails and the result is AlreadyExists; with RequiredOccurences 2 it
                            // is still GoodFirst.
                            return result.DatabaseResult = count < RequiredOccurences ? InspectionContractsNameSpace.VDPAddResult.GoodFirst : InspectionContractsNameSpace.VDPAddResult.AlreadyExists;
                        }
                        return result.DatabaseResult = InspectionContractsNameSpace.VDPAddResult.GoodFirst;
                    }
                    finally {
                        // Runs after DatabaseResult is set by whichever return fired, so onDefect
                        // sees the final value.
                        if (result.DatabaseResult != InspectionContractsNameSpace.VDPAddResult.GoodFirst)
                            // Status ändert und NG position ist nicht 1-fach gelesen
                            onDefect?.Invoke();

                        // The clone is stored even for bad or repeated results, so later counts
                        // include them.
                        record.AddResult(result.Clone() as InspectionContractsNameSpace.IVDPResult);
                    }
                }
                else {
                    // An unknown code is bad only when MustExist is set; either way it gets its
                    // own entry so repeats of it are found next time.
                    result.DatabaseResult = MustExist ? InspectionContractsNameSpace.VDPAddResult.BadResult : InspectionContractsNameSpace.VDPAddResult.GoodFirst; // Hat keinen Match in der Datenbank
                    if (result.DatabaseResult != InspectionContractsNameSpace.VDPAddResult.GoodFirst)
                        onDefect?.Invoke();
                    m_Records.Add(result.Data, new VDPRecord(result.Clone() as InspectionContractsNameSpace.IVDPResult));
                    return result.DatabaseResult;
                }
            }
        }
        /// <summary>
        /// Drops stored results but keeps file rows, registered types and Loaded; entries with no
        /// InputRecord are removed outright.
        /// </summary>
        public void ClearResults() {
            lock (m_Lock) {
                foreach (var record in m_Records.Values) {
                    record.ClearResults();
                }
                // Keys are copied to an array first, because removing from the dictionary while
                // enumerating its Values would throw.
                foreach(var key in m_Records.Values.Where(x => x.InputRecord == null).Select(x => x.CodeValue).ToArray()) { 
                    m_Records.Remove(key);
                }
                m_Rolls.Clear();
            }
        }

        /// <summary>
        /// Empties every collection and clears Loaded; the header and data column values are left
        /// as they were.
        /// </summary>
        public void Clear() {
            lock (m_Lock) {
                m_Rolls.Clear();
                m_Records.Clear();
                m_DuplicateInputs.Clear();
                m_TypeIDs.Clear();
                m_Types.Clear();
                Loaded = false;
            }
        }
        /// <summary>
        /// Reads every row even after a failure, then throws once with the count; rows added before
        /// the throw stay in m_Records.
        /// </summary>
        private void AddRange(IEnumerable<RecordType> records, string codeColumn) {
            lock (m_Lock) {
                Func<object, string> getter = null;
                int ctr = 0;

                foreach (var rec in records) {
                    // The code getter is built from the first row and reused, so every row must
                    // have the same shape.
                    if (getter is null) {
                        // Dictionary-like rows (such as CsvHelper dynamic records) are read by
                        // key; typed rows are read through the property named by codeColumn.
                        if (rec is IDictionary<string, object>)
                            getter = new Func<object, string>(x => (x as IDictionary<string, object>)[codeColumn].ToString());
                        else {
                            System.Reflection.PropertyInfo prop = rec?.GetType()?.GetProperty(codeColumn);
                            if (prop != null)
                                getter = new Func<object, string>(obj => prop.GetValue(obj).ToString());
                            else
                                throw new ArgumentException(string.Format("Don't know howto handle record of type {0}", rec?.GetType()));
                        }
                    }
                    try {
                        VDPRecord vDPRecord = new VDPRecord(rec, () => getter(rec));
                        if (m_Records.ContainsKey(vDPRecord.CodeValue)) { 
                            m_DuplicateInputs.Add(rec);
                        }
                        else {
                            m_Records.Add(vDPRecord.CodeValue, vDPRecord);
                        }
                    }
                    catch (Exception e) {
                        // Only the first failure is logged, to avoid one log entry per bad row.
                        if (ctr == 0)
                            log.Info(e, "Error loading record: {0}", e.Message);
                        ++ctr;
                    }
                }
                if (ctr > 0) {
                    throw new ArgumentException(string.Format("Couldn't load {0} records", ctr));
                }

            }
        }

        /// <summary>
        /// With no types registered the loops are empty, so any record that passes the MustExist
        /// check is good.
        /// </summary>
        private bool IsGoodRecord(IVDPRecord rec) {
            if (rec.InputRecord == null && MustExist) {
                return false;
            }
            // Every registered pair must have exactly RequiredOccurences good results: with
            // RequiredOccurences 1, zero or two good results for any zone makes the record not
            // good.
            if (EvaluatePerZone) {
                foreach (var typeinfo in m_TypeIDs) {
                    if (rec.GetGoodResultCount(typeinfo.Item1, typeinfo.Item2) != RequiredOccurences)
                        return false;
                }
                return true;
            }
            else {
                foreach (var type in m_Types) {
                    if (rec.GetGoodResultCount(type) != RequiredOccurences)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// HasDefect is only checked inside the loops, so with no registered types it has no
        /// effect; a record whose counts all match but has a defect is in both GoodResults and
        /// BadResults.
        /// </summary>
        private bool IsBadRecord(IVDPRecord rec) {
            if (rec.InputRecord == null && MustExist) {
                return true;
            }
            if (EvaluatePerZone) {
                foreach (var typeinfo in m_TypeIDs) {
                    if (rec.GetGoodResultCount(typeinfo.Item1, typeinfo.Item2) != RequiredOccurences || rec.HasDefect)
                        return true;
                }
                return false;
            }
            else {
                foreach (var type in m_Types) {
                    if (rec.GetGoodResultCount(type) != RequiredOccurences || rec.HasDefect)
                        return true;
                }
                return false;
            }
        }
    }
}
