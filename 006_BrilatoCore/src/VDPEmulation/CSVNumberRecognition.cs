/*
 * Emulates number recognition by returning rows from a semicolon-delimited CSV file named on the
 * command line instead of reading text from images. The row a result gets depends on the result's
 * ID and on the roll counter service's repeat count, not on how many times Process has been
 * called. A given ID therefore reads the same row until the repeat count changes. A static table
 * shared by all instances maps each result ID to a small index, guarded by a lock. The size and
 * aspect-ratio settings report constants and discard assigned values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features.OCR;
using TubeContracts.Inspection.VariableData;

namespace Brilato.Core.VDPEmulation
{
    /// <summary>
    /// Encapsulates VDP number recognition implementation.
    /// </summary>
    public class CSVNumberRecognition : INumberRecognition
    {
        static int s_InstanceCounter = 0;
        /// <summary>
        /// Maps result IDs to indexes starting at 1, in order of first appearance; shared by every
        /// instance and locked on itself in Process.
        /// </summary>
        static Dictionary<int, int> s_Indexes = new Dictionary<int, int>();

        int m_InstanceIndex;

        private int m_Index;

        public string Font { get; set; } = "Arial";

        public int FontSize { get; set; } = 12;

        public string FontCharacters { get; set; } = "NulmberRcognit";

        public int ReadTimeout_ms { get; set; } = 50;

        public NumberRecognitionSpeed RecognitionSpeed { get; set; }

        public double RotationDegrees { get; set; }

        public bool IsForegroundDarkOnBright { get; set; } = true;

        public double Score => 1;

        public double StringScale => 1;

        public double StringAspectRatio => 1;

        /// <summary>
        /// These setters discard the assigned value, so the limits always read back as the fixed
        /// constants.
        /// </summary>
        public double StringAspectRatioMinFactor { get => 0.9; set { } }
        public double StringAspectRatioMaxFactor { get => 1.1; set { } }
        public int StringSizeMin { get => 0; set { } }
        public int StringSizeMax { get => 0; set { } }

        List<dynamic> m_Records = new List<dynamic>();

        /// <summary>
        /// Constructor.
        /// </summary>
        public CSVNumberRecognition()
        {
            m_InstanceIndex = s_InstanceCounter++;

            // Same source as the barcode emulation: the first value of the NoMIL:(.+) argument.
            // Without that file, no records are loaded and Process leaves only the placeholders.
            var filename = AuxiliaryFunctions.CommandLineParser.Arguments.Instance["NoMIL:(.+)"].Values[0];

            if (System.IO.File.Exists(filename as string))
            {
                using (var reader = new System.IO.StreamReader(filename))
                {
                    var config = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
                    {
                        Delimiter = ";"
                    };
                    using (var csv = new CsvHelper.CsvReader(reader, config))
                    {
                        var records = csv.GetRecords<dynamic>();
                        m_Records.AddRange(records);
                    }
                }
            }

            m_Index = m_Records.Count > 0 ? m_InstanceIndex % m_Records.Count : 0;
        }

        public void DrawString(IntPtr imgPtr, int width, int height, Color color)
        {
        }

        public void ProcessAndInitilize(ref INumberRecognitionResult result, int defaultFontSz = 20, double minAcceptScore = 0)
        {
            // Font size and minimum score are ignored; the result is filled exactly as Process
            // fills it.
            Process(ref result);
        }

        public void FindSetBestFontSize(ref INumberRecognitionResult result, int defaultFontSz = 20, double minAcceptScore = 0)
        {
            if (result == null) { throw new ArgumentNullException(nameof(result)); }

            // Only the placeholder defect code and data are set; the CSV rows are not consulted
            // here.
            result.DefectCode = NumberRecognitionErrorId.NullNumberRecognition;
            result.Data = "NullNumberRecognition";
        }

        public void Process(ref INumberRecognitionResult result)
        {
            if (result == null) { throw new ArgumentNullException(nameof(result)); }

            result.DefectCode = NumberRecognitionErrorId.NullNumberRecognition;
            result.Data = "NullNumberRecognition";

            dynamic rec;
            if (m_Records.Count > 0)
            {
                int instIdx = 0;

                lock (s_Indexes)
                {
                    var vdr = result as IViewableVariableDataInspectionResult;
                    // Results that do not expose a viewable ID keep index 0. A new ID gets Count +
                    // 1, so the first ID seen gets 1 and the second gets 2.
                    if (vdr != null && !s_Indexes.TryGetValue(vdr.ID, out instIdx))
                    {
                        // assign first available index
                        instIdx = s_Indexes.Count + 1;
                        s_Indexes.Add(vdr.ID, instIdx);
                    }
                }

                // add instance index + repeat count to simulate maintenance of inst index
                // across a number of "rolls"
                int rollCounterRepeatCnt = (JalbeNix.ServiceRegistry.ServiceExtensions.Services[ServiceType.RollCounterReadService] as IRollCounterReadService).RepeatCount;
                // For example, with 4 rows, repeat count 2 and index 1, the row is (2 + 1) % 4 =
                // 3. When the repeat count rises to 3, the same ID moves to row 0.
                int combinedIdx = (rollCounterRepeatCnt + instIdx) % m_Records.Count;

                rec = m_Records[combinedIdx];

                int defectCode;
                // The DefectCode column is applied only if it parses as an integer; Data is taken
                // from the row either way.
                if (int.TryParse(rec.DefectCode, out defectCode))
                {
                    result.DefectCode = (NumberRecognitionErrorId)defectCode;
                }
                result.Data = (string)rec.Data;
            }
        }

        public void Release()
        {
        }

        public void SetDecodingImageInfo(int width, int height, int stride, IntPtr imgPtr, bool isLiveImageRotated)
        {
        }
    }
}
