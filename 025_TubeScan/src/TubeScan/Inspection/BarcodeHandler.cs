/*
 * Bridges inspection to the barcode service through a single lazily created instance. Inspect
 * locks the live snapshot, passes the registration offsets and image geometry to the service,
 * hands every result set to the roll counter, and adds the area of each non-accepted barcode to
 * the inspection result. Reference-image and zone-clearing calls are passed on only while the
 * barcode service is enabled.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Native;
using JalbeNix.ServiceRegistry;
using Brilato.Core;
using TubeContracts.Inspection;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection.RollCounter;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace TubeScan.Inspection
{
    class BarcodeHandler
    {

        /// <summary>
        /// Resolved once, when the single instance is created.
        /// </summary>
        BarcodeService m_Barcode = ServiceAccess.BarcodeService as BarcodeService;
        IRollCounterWriteService m_RollCounter = Services[ServiceType.RollCounter] as IRollCounterWriteService;
        IScanModeInspectionSetting m_ScanModeInspectionSettings = Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;

        static BarcodeHandler instance = null;

        public static BarcodeHandler Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new BarcodeHandler();
                }

                return instance;
            }
        }

        public Boolean Inspect(ExclusiveNativeSnapshootBuffer liveImage, Int32 repeatCount, 
            Int32 registrationX, Int32 registrationY, Boolean rotate, InspectionResult res)
        {
            // When barcodes are disabled or no zones exist, nothing is inspected and the roll
            // counter receives nothing.
            if (!this.m_Barcode.Enabled || !this.m_Barcode.HasZones)
                return false;

            // The snapshot stays locked only for the native inspection call.
            liveImage.Lock();

            Boolean success = this.m_Barcode.Inspect(liveImage.MemoryPtr, repeatCount, 
                GD.Production.CurrentRollTicket, registrationX, registrationY, rotate,
                this.m_ScanModeInspectionSettings.StripeWidthTotalNumberOfUnusedPixels, new Size(liveImage.ColumnsInUse, liveImage.RowsInUse),
                liveImage.TopLine, liveImage.CircularRowsMask, out var barResults);

            liveImage.Unlock();

            // Results reach the roll counter whether or not inspection succeeded, but defect areas
            // are added only on success.
            this.m_RollCounter.AddBarcodeResults(barResults, repeatCount);

            if (success)
            {
                foreach (var barResult in barResults)
                {
                    // Every result not marked Accepted contributes its inspected rectangle as a
                    // defect area.
                    if (barResult.DefectCode != BarcodeDetectionErrorId.Accepted)
                        res.AddDefectArea(barResult.InspectedRect);
                }
            }

            return success;
        }

        public void StopOffline()
        {
            this.m_Barcode.StopOffline();
        }
        public void OnNewReferenceImage(Bitmap reference, ref Brilato.Core.ImageProcessing.WpfImage referenceWpf)
        {
            if (!this.m_Barcode.Enabled)
                return;
            // referenceWpf is passed by reference, so the service can replace the caller's image.
            this.m_Barcode.OnNewReferenceImage(reference, ref referenceWpf);
        }

        public void ClearAllZones()
        {
            if (!this.m_Barcode.Enabled)
                return;
            this.m_Barcode.ClearAllZones();
        }
    }

}
