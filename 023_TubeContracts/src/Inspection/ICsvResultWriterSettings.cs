/*
 * Read-only CSV result writer settings: entry frequency, tag, zone limit and per-line flush, with
 * change notification.
 */
using System.ComponentModel;
using TubeContracts.Enums;

namespace TubeContracts.Inspection;

public interface ICsvResultWriterSettings : INotifyPropertyChanged
{
    InspectionResultFileEntryFrequency CsvEntryFrequency { get; }

    string CsvTag { get; }
    int CsvMaximumNumberOfZones { get; }
    bool FlushEachLine { get; }
}
