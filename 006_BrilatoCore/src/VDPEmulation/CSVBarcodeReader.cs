/*
 * Emulates a barcode reader by replaying rows from a semicolon-delimited CSV file named on the
 * command line instead of decoding images. Each instance loads the file in its constructor and
 * starts at a row offset by how many instances were created before it. Process then hands out one
 * row per call and wraps around at the end. DetectSetBarcodeInfo ignores the rows and returns a
 * placeholder with a random grading string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features.Barcode;

namespace Brilato.Core.VDPEmulation
{
    /// <summary>
    /// Encapsulates VDP barcode reader implementation.
    /// </summary>
    public class CSVBarcodeReader : IBarcodeReader
    {
        /// <summary>
        /// Shared by all instances; each constructor takes the next value, so readers created one
        /// after another begin at different CSV rows.
        /// </summary>
        static int s_InstanceCounter = 0;
        int m_InstanceIndex;

        private int m_Index;

        public string BarcodeType { get; set; } = "Code 128";

        public bool CheckQuietZone { get; set; }

        public bool IsGradingEnabled { get; set; } = true;

        public int ReadTimeout_ms { get; set; } = 50;

        public BarcodeDetectionSpeed DetectionSpeed { get; set; } = BarcodeDetectionSpeed.Default;

        public double RotationDegrees { get; set; }

        public BarcodeGradingResultsReportingMethod GradingResultsReportingMethod { get; set; }

        public bool IsForegroundDarkOnBright { get; set; } = true;

        List<dynamic> m_Records = new List<dynamic>();

        /// <summary>
        /// Constructor.
        /// </summary>
        public CSVBarcodeReader()
        {
            m_InstanceIndex = s_InstanceCounter++;

            // The first value of the NoMIL:(.+) command-line argument is the CSV path; if that
            // file does not exist, the reader keeps no records.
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

            // The starting row is the instance number modulo the row count. For example, with 3
            // rows the fifth reader (index 4) starts at row 1. With no rows it stays 0 and is
            // never read.
            m_Index = m_Records.Count > 0 ? m_InstanceIndex % m_Records.Count : 0;
        }

        public bool DetectSetBarcodeInfo(ref IBarcodeInspectionResult result)
        {
            if (result == null) { throw new ArgumentNullException(nameof(result)); }

            result.DefectCode = BarcodeDetectionErrorId.NullBarcodeReader;
            result.Data = "NullBarcodeReader";

            result.GradingResult = GetSimulatedGradingResult();

            return true;
        }

        /// <summary>  Gets simulated string representing grading results</summary>
        /// <returns>  The simulated grading.  </returns>
        private static string GetSimulatedGradingResult()
        {
            Random rand = new Random();
            var strbuilder = new StringBuilder();
            for (int i = 0; i < 8; i++)
            {
                // Random.Next excludes its upper bound, so each of the 8 characters is one of A to
                // F.
                strbuilder.Append((char)rand.Next((int)'A', (int)'G'));
            }

            return strbuilder.ToString();
        }

        public void Process(ref IBarcodeInspectionResult result)
        {
            if (result == null) { throw new ArgumentNullException(nameof(result)); }

            result.DefectCode = BarcodeDetectionErrorId.NullBarcodeReader;
            result.Data = "NullBarcodeReader";

            dynamic rec;
            if (m_Records.Count > 0)
            {
                rec = m_Records[m_Index];
                // Advances cyclically, so with 3 rows this instance replays rows 0, 1, 2, 0 and so
                // on.
                m_Index = (m_Index + 1) % m_Records.Count;

                int defectCode;
                // The defect code is replaced and the grading set to AAA only when the
                // DetectionErrorId column holds an integer. Otherwise the NullBarcodeReader code
                // stays, while Data still comes from the row.
                if (int.TryParse(rec.DetectionErrorId, out defectCode))
                {
                    result.DefectCode = (BarcodeDetectionErrorId)defectCode;
                    result.GradingResult = "AAA";
                }
                result.Data = (string)rec.Data;
            }
        }

        public void Release()
        {
        }

        public void SetDecodingImageInfo(int width, int height, int stride, IntPtr imgPtr)
        {
        }
    }
}
