/*
 * Bridges a live snapshot buffer to the DeltaE service through a lazily created single instance.
 * Inspect does no work when the service is disabled or has no zones. Otherwise it runs the service
 * on the locked buffer, reports every result to the roll counter, and copies defect rectangles
 * into the caller's InspectionResult. The other methods forward reference-image, zone-clearing and
 * offline-stop calls to the same service.
 */
using Native;
using JalbeNix.DeltaE;
using JalbeNix.ServiceRegistry;
using System.Drawing;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.RollCounter;

namespace TubeScan.Inspection
{
  internal class DeltaEHandler
    {
    #region Attrubutes

    /// <summary>
    /// These three fields are resolved once, when Instance is first read and the handler is built.
    /// </summary>
    private DeltaEService m_DeltaE = ServiceAccess.DeltaEService as DeltaEService;
    private IRollCounterWriteService m_RollCounter = ServiceExtensions.Services[ServiceType.RollCounter] as IRollCounterWriteService;
    private IScanModeInspectionSetting m_ScanModeInspectionSettings = ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;

    private static DeltaEHandler instance = null;

    public static DeltaEHandler Instance
    {
      get { return instance ?? (instance = new DeltaEHandler()); }
    }
    #endregion Attrubutes



    #region Public Methods

    public bool Inspect(ExclusiveNativeSnapshootBuffer  liveImage, int repeatCount, int registrationX, int registrationY, bool rotate, InspectionResult res  )
      {
      if (false == m_DeltaE.Enabled || m_DeltaE.HasZones == false)
        {
        return false;
        }

      // The buffer stays locked only for the service call, which reads it through MemoryPtr
      // together with the in-use size, TopLine and CircularRowsMask.
      liveImage.Lock();
      bool result = m_DeltaE.Inspect(liveImage.MemoryPtr, repeatCount, registrationX, registrationY, rotate, m_ScanModeInspectionSettings.StripeWidthTotalNumberOfUnusedPixels, new System.Drawing.Size(liveImage.ColumnsInUse, liveImage.RowsInUse), liveImage.TopLine, liveImage.CircularRowsMask, out var inspectionResults);
      liveImage.Unlock();

      // Results reach the roll counter whether or not the service returned true; only adding
      // defect areas below depends on that return value.
      m_RollCounter.AddDeltaEResults(inspectionResults, repeatCount);
      if (result)
        {
        foreach (var inspectionResult in inspectionResults)
          {
          // A result counts as a defect for any code other than NoDefects.
          if (inspectionResult.DefectCode != DeltaEDefectType.NoDefects)
            {
            res.AddDefectArea(inspectionResult.InspectedRect);
            }
          }
        }

      return result;
      }

    public void StopOffline()
      {
      m_DeltaE.StopOffline();
      }

    public void OnNewReferenceImage(Bitmap reference, ref Brilato.Core.ImageProcessing.WpfImage referenceWpf)
      {
      if (m_DeltaE.Enabled == false)
        {
        return;
        }
      m_DeltaE.OnNewReferenceImage(reference, ref referenceWpf);
      }

    public void ClearAllZones()
      {
      if (m_DeltaE.Enabled == false)
        {
        return; // if DeltaE not exist - do nothing
        }
      m_DeltaE.ClearAllZones();
      }
    #endregion Public Methods
    }
}
