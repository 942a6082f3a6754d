/*
 * A zone's database connection settings: alias, file, delimiter and escape characters, data
 * column, occurrence limit, existence check, per-zone evaluation and load moment.
 */
using System.Data;
using System.ComponentModel;

namespace TubeContracts.Inspection
{
    public interface IDatabaseZoneSetting : INotifyPropertyChanged
    {
        string DatabaseAlias { get; set; }
        string DatabaseFile { get; set; }
        string Delimiter { get; set; }
        string Escape { get; set; }
        string DataColumn { get; set; }
        int MaxOccurences { get; set; }
        bool MustExist { get; set; }

        bool EvaluatePerZone { get; set; }

        /// <summary>
        /// The DatabaseLoad aliases share values: OnLoad equals ProductionStart, and
        /// AtSamplePosition and Both equal ZoneCreation. Once stored, they can't be told apart.
        /// </summary>
        DatabaseLoad LoadOn { get; set; }
    }
}
