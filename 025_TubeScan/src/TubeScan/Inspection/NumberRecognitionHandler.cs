/*
 * Runs number recognition on a live snapshot buffer through a lazily created single instance.
 * Inspect returns false without touching the buffer when the service is disabled or has no zones.
 * Otherwise it calls the service on the locked buffer with the production's current roll ticket
 * and sends every result to the roll counter. On a true return it also adds each defective
 * rectangle to the caller's InspectionResult. Reference images and zone clearing are ignored while
 * the service is disabled.
 */
using Native;
using JalbeNix.NumberRecognition;
using JalbeNix.ServiceRegistry;
using System.Drawing;
using TubeContracts.Configuration;
using Brilato.Core;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.RollCounter;

namespace TubeScan.Inspection
{
  internal class NumberRecognitionHandler
    {
    #region Attrubutes

    private NumberRecognitionService m_Numbering = ServiceAccess.NumberRecognitionService as NumberRecognitionService;
    private IRollCounterWriteService m_RollCounter = ServiceExtensions.Services[ServiceType.RollCounter] as IRollCounterWriteService;
    private IScanModeInspectionSetting m_ScanModeInspectionSettings = ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;

    private static NumberRecognitionHandler instance = null;

    public static NumberRecognitionHandler Instance
    {
      // The first read creates the handler, which at that point resolves its service, roll counter
      // and settings fields.
      get { return instance ?? (instance = new NumberRecognitionHandler()); }
    }

    #endregion Attrubutes



    #region Public Methods

    public bool Inspect(ExclusiveNativeSnapshootBuffer liveImage, int repeatCount, int registrationX, int registrationY, bool rotate, InspectionResult res)
      {
      if (false == m_Numbering.Enabled || m_Numbering.HasZones == false)
        {
        return false;
        }
      liveImage.Lock();
      // CurrentRollTicket is read on every call, so each frame is inspected against the ticket
      // that is current at that moment.
      bool result = m_Numbering.Inspect(liveImage.MemoryPtr, repeatCount, GD.Production.CurrentRollTicket, registrationX, registrationY, rotate, m_ScanModeInspectionSettings.StripeWidthTotalNumberOfUnusedPixels, new System.Drawing.Size(liveImage.ColumnsInUse, liveImage.RowsInUse), liveImage.TopLine, liveImage.CircularRowsMask, out var inspectionResults);
      liveImage.Unlock();

      // The roll counter receives the results even when the service returns false.
      m_RollCounter.AddNumberRecognitionResults(inspectionResults, repeatCount);
      if (result)
        {
        foreach (var inspectionResult in inspectionResults)
          {
          // Any code other than NoDefects marks that rectangle as a defect area.
          if (inspectionResult.DefectCode != NumberRecognitionErrorId.NoDefects)
            {
            res.AddDefectArea(inspectionResult.InspectedRect);
            }
          }
        }

      return result;
      }

    public void StopOffline()
      {
      // Unlike the two methods below, this forward is not gated by Enabled.
      m_Numbering.StopOffline();
      }

    public void OnNewReferenceImage(Bitmap reference, ref Brilato.Core.ImageProcessing.WpfImage referenceWpf)
      {
      if (m_Numbering.Enabled == false)
        {
        return;
        }
      m_Numbering.OnNewReferenceImage(reference, ref referenceWpf);
      }

    public void ClearAllZones()
      {
      if (m_Numbering.Enabled == false)
        {
        return; // if NumberRecognition not exist - do nothing
        }
      m_Numbering.ClearAllZones();
      }
    #endregion Public Methods

    }
}
