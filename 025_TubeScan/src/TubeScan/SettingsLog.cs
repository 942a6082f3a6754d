/*
 * Defines one settings-change row and writes such rows to semicolon-delimited CSV files. Record
 * holds one change together with its context: the local time, the Windows user of the process, the
 * repeat count, the roll, the operator and the store type. It can also write itself as a message
 * to an NLog logger. RecordMap fixes the column order and header names used when writing a Record.
 * CSVFile appends records to a file, and writes a header and a start comment only when the file
 * did not exist before.
 */
using AuxiliaryFunctions;
using CsvHelper;
using CsvHelper.Configuration;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using TubeContracts.IO;
using TubeScan;
using static CsvHelper.Configuration.ClassMap;

namespace TubeScan
{
    public class RecordMap : ClassMap<Record>
    {
        public RecordMap()
        {                      
            Map(m => m.FileName).Index(0).Name(nameof(Record.FileName));
            // The column takes the key-prefixed QualifiedPropertyName but keeps the plain header
            // "PropertyName".
            Map(m => m.QualifiedPropertyName).Index(1).Name(nameof(Record.PropertyName));
            Map(m => m.StoreType).Index(2).Name(nameof(Record.StoreType));
            Map(m => m.TimeStamp).Index(3).Name(nameof(Record.TimeStamp));
            Map(m => m.InProduction).Index(4).Name(nameof(Record.InProduction));
            Map(m => m.OldValue).Index(5).Name(nameof(Record.OldValue));
            Map(m => m.NewValue).Index(6).Name(nameof(Record.NewValue));
            Map(m => m.RepeatCount).Index(7).Name(nameof(Record.RepeatCount));
            Map(m => m.RollID).Index(8).Name(nameof(Record.RollID));
            Map(m => m.Operator).Index(9).Name(nameof(Record.Operator));
            Map(m => m.User).Index(10).Name(nameof(Record.User));
            Map(m => m.Description).Index(11).Name(nameof(Record.Description));            
        }
    }

    public class Record
    {
        public Record()
        {
            // The time stamp and user are fixed when the record is built, not when it is written
            // or logged.
            TimeStamp = DateTime.Now;
            User = s_User;
        }

        /// <summary>
        /// Resolved once, when the type is first used, and then shared by every record.
        /// </summary>
        private static string s_User = WindowsIdentity.GetCurrent().Name;

        public string FileName { get; set; }
        public string PropertyName { get; set; }
        public string SelectedSettingsKey { get; set; }
        /// <summary>
        /// Example: a SelectedSettingsKey of "A:" and a PropertyName of "Speed" give "A:Speed".
        /// When the changed property is SelectedSettingsKey itself, no prefix is added. A null key
        /// adds nothing, so the result is just the property name.
        /// </summary>
        public string QualifiedPropertyName { get { if (PropertyName == nameof(SelectedSettingsKey)) return PropertyName; return SelectedSettingsKey + PropertyName; } }
        public StoreIn StoreType { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public int RepeatCount { get; set; }

        string m_RollID;
        public string RollID
        {
            // Outside production the roll ID reads as empty, both in the CSV column and in the
            // logged message.
            get { if (InProduction) return m_RollID; else return string.Empty; }
            set { m_RollID = value; }
        }
        public string Operator { get; set; }
        public string Description { get; set; }
        public bool InProduction { get; set; }
        /// <summary>
        /// Uses string value inequality, so a null value also counts as present, because null
        /// differs from string.Empty.
        /// </summary>
        public bool ContainsValues { get { return string.Empty != OldValue || string.Empty != NewValue; } }
        public DateTime TimeStamp { get; set; }
        public string User { get; set; }
    
        public void Log(NLog.Logger l)
        {
            // Only the NLog message is skipped at repeat zero; CSV writing is done separately by
            // the caller.
            if (RepeatCount == 0) return;

            string relatedToRoll = InProduction ? " of roll " + RollID : string.Empty;

            // StoreType is placeholder {5} but appears second in the text. Example: "Speed (User)
            // changed from 3 to 4 at repeat 12 of roll R1".
            if (ContainsValues)
                l.Info("{0} ({5}) changed from {1} to {2} at repeat {3}{4}", QualifiedPropertyName, OldValue, NewValue, RepeatCount, relatedToRoll, StoreType);
            else
                l.Info("{0} ({3}) changed at repeat {1}{2}", QualifiedPropertyName, RepeatCount, relatedToRoll, StoreType);
        }
    }




    public class CSVFile : IDisposable
    {
        public CSVFile(string file)
        {
            bool alreadyExists = File.Exists(file);
            // The file is opened in append mode with AutoFlush on, so each written row reaches the
            // file at once.
            var writer = new StreamWriter(file, true);
            writer.AutoFlush = true;

            CsvConfiguration conf = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                SanitizeForInjection = false,
                ShouldQuote = (field, context) =>
                {
                    // Every field is quoted, whatever its content.
                    return true;
                },
                Delimiter = ";",
                TrimOptions = TrimOptions.None
            };

            m_SettingsCSVWriter = new CsvWriter(writer, conf);

            m_SettingsCSVWriter.Configuration.RegisterClassMap<RecordMap>();

            // The header and start comment are written only for a new file, so reopening an
            // existing log does not repeat them.
            if (!alreadyExists)
            {
                m_SettingsCSVWriter.WriteHeader<Record>();
                m_SettingsCSVWriter.NextRecord();
                m_SettingsCSVWriter.WriteComment(
                    $"Settings log started at {DateTime.Now} with version {nqTubeScanVersion.TubeScanVersion}"
                );
                m_SettingsCSVWriter.NextRecord();
            }
        }

        #region IDisposible

        public void Dispose()
        {
            // Dispose can be called more than once. After it, Flush does nothing, but Write
            // dereferences the null writer.
            if(m_SettingsCSVWriter != null)
            {
                m_SettingsCSVWriter.Dispose();
                m_SettingsCSVWriter = null;
            }
        }
        #endregion

        #region Utility
        public void Flush()
        {
            m_SettingsCSVWriter?.Flush();
        }

        public void Write(Record rec)
        {
            m_SettingsCSVWriter.WriteRecord(rec);
            // NextRecord ends the row; without it the next record would continue the same line.
            m_SettingsCSVWriter.NextRecord();
        }

        private CsvWriter m_SettingsCSVWriter;
        #endregion


    }



}
