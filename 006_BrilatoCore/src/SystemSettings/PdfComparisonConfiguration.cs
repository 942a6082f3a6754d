/*
 * Holds the settings for PDF comparison and for finding a PDF file from a scanned barcode. Assign
 * copies every settable property from another instance and ignores any other type.
 * CanLoadFromBarcode checks the barcode-to-file-name rule against a sample and checks that the PDF
 * folder exists before barcode loading is used.
 */
using JalbeNix.ServiceRegistry.ServiceContracts;
using System;
using System.IO;
using System.Text.RegularExpressions;
using TubeContracts.Configuration;

namespace Brilato.Core.SystemSettings
{
	[StoreIn(StoreIn.Service)]
	public class PdfComparisonConfiguration : ISettings, IPdfComparisonConfiguration
    {
        public bool InspectionWithoutComparison { get; set; } = true;
        public bool OpenComparisonAutomatically { get; set; } = true;
        public bool ShowConfirmationMessage { get; set; } = true;
        public string ReportDirectory { get; set; } = string.Empty;
        public PdfComparisonConfiguration(){}
        public void Assign(object src)
        {
            if (src is PdfComparisonConfiguration cfg)
            {
                InspectionWithoutComparison = cfg.InspectionWithoutComparison;
                OpenComparisonAutomatically = cfg.OpenComparisonAutomatically;
                ShowConfirmationMessage = cfg.ShowConfirmationMessage;
                ReportDirectory = cfg.ReportDirectory;
                LoadFromBarcode = cfg.LoadFromBarcode;
                BarcodeFormat = cfg.BarcodeFormat;
                BarcodeSubstitution = cfg.BarcodeSubstitution;
                BarcodeSample = cfg.BarcodeSample;
                PdfDirectory = cfg.PdfDirectory;
                BarcodeReaderAvailable = cfg.BarcodeReaderAvailable;
            }
        }

        public bool LoadFromBarcode { get; set; }
        /// <summary>
        /// The default pattern captures the whole barcode as group 1. With the default
        /// substitution, the sample "Sample" becomes "Sample.pdf".
        /// </summary>
        public string BarcodeFormat { get; set; } = "^(.*)$";
        public string BarcodeSubstitution { get; set; } = "$1.pdf";
        public string BarcodeSample { get; set; } = "Sample";
        public string PdfDirectory { get; set; } = string.Empty;

        /// <summary>
        /// True only when barcode loading is switched on, applying BarcodeFormat and
        /// BarcodeSubstitution to BarcodeSample leaves a non-blank name, and PdfDirectory exists.
        /// Only the sample is tested, not real barcodes. An invalid pattern or a null input makes
        /// Regex.Replace throw, and the catch turns that into false instead of an exception.
        /// </summary>
        public bool CanLoadFromBarcode
        {
            get
            {
                try
                {
                    return LoadFromBarcode
                        && !string.IsNullOrWhiteSpace(Regex.Replace(BarcodeSample, BarcodeFormat, BarcodeSubstitution))
                        && Directory.Exists(PdfDirectory);
                }
                catch
                {
                    return false;
                }
            }
        }

        public SettingsType[] Type => new SettingsType[] { SettingsType.PdfComparisonConfiguration };

        public string Name => "PDFValidation";

        public Settingsgroup Settingsgroup => Settingsgroup.InspectionSetup;

        public bool BarcodeReaderAvailable { get; set; }
    }
}
