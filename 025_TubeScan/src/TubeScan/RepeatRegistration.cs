using System.Drawing;
using ImagingCore.Contracts;
using Native;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeSpeedBaseAlgorithms;

namespace TubeScan
{
    /// <summary>
    /// Raised by RepeatRegistration after each repeat is registered (the main window shows the
    /// registration, the fine-tuning delta and the precision).
    /// </summary>
    public delegate void RegistrationUpdatedEventHandler(object sender, RegistrationUpdatedEventArgs e);

    /// <summary>
    /// The registration of one repeat: coarse by the projection histograms against the reference
    /// (RegistrationXY.cs), then fine on the registration sample zone by NCC, SSD or SAD.
    /// </summary>
    partial class RepeatRegistration
    {
        /// <summary>
        /// Registers the snapshot against the reference and moves it (and processedLines) by the
        /// vertical registration, so that its rows line up with the reference rows. Without a
        /// reference (or before UpdateRegistrationPos ran) the repeat stays where the camera put
        /// it, with registration zero, and stays processible so a reference can be taken from it.
        /// A repeat the waste detection sees as flash off is shown but not processed.
        /// </summary>
        private (bool flashOff, bool processThisRepeat, bool viewThisRepeat) RegisterRepeat(ref long processedLines, ExclusiveNativeSnapshotBuffer stripedBitmapRingBufferSnapshot, RepeatSettings repeatSettings)
        {
            IRegistrationSettings registrationSettings = repeatSettings[SettingsType.Registration] as IRegistrationSettings;
            IImageAcquisitionSettings acquisitionSettings = repeatSettings[SettingsType.ImageAcquisition] as IImageAcquisitionSettings;

            // What this method leaves is read for the repeat after it as the previous one.
            PreviousTopLine = currentTopLine;
            if (currentTopLine != -1)
            {
                PreviousGoodRegistration = m_RegistrationXY;
            }
            LastFineRegistrationPrecision = CurrentFineRegistrationPrecision;

            if (!m_RegistrationReady || repeatSettings.ReferenceImageInfo.IsEmpty)
            {
                m_RegistrationXY = sRegistration.Zero;
                currentTopLine = -1;
                RegistrationUpdated(this, new RegistrationUpdatedEventArgs { Registration = m_RegistrationXY, FineTuningDelta = sRegistration.Zero, FineRegistrationPrecision = CurrentFineRegistrationPrecision });
                return (false, true, true);
            }

            // Coarse: the narrow search needs the repeat before to be registered well.
            m_CoarseRegistrationProcessing.StartMeasure();
            sRegistration registration = sRegistration.Zero;
            if (registrationSettings.CoarseRegistrationEnabled)
            {
                registration = CalculateHistogramForSnapshotLong4(currentTopLine != -1, stripedBitmapRingBufferSnapshot, repeatSettings);
                if (registrationSettings.DisableXCoarseRegistration || registrationSettings.DisableXSynchronisation)
                {
                    registration.RegX = 0;
                }
                if (registrationSettings.DisableYCoarseRegistration || registrationSettings.DisableYSynchronisation)
                {
                    registration.RegY = 0;
                }
            }
            else
            {
                // The flash-off detection below reads the X histogram of this repeat.
                IInspectionSettings inspectionSettings = repeatSettings[SettingsType.Inspection] as IInspectionSettings;
                nqBaseAlgorithms.fastCalculateXHistogram(stripedBitmapRingBufferSnapshot, registrationSettings.HistogramLeft, registrationSettings.HistogramWidth, registrationSettings.WebMovementXMax,
                                                         inspectionSettings.NumberOfVisibleExtraLinesBeforeAndAfterRepeat, 2 * acquisitionSettings.CameraRepeatHeightCorrected_lines, HistogramActXData);
            }
            stripedBitmapRingBufferSnapshot.Shift(registration.RegY);
            processedLines += registration.RegY;
            m_CoarseRegistrationProcessing.StopMeasure();

            // Fine: searches the sample zone around the coarse result; the delta is added to it.
            sRegistration fineTuningDelta = sRegistration.Zero;
            bool fineRegistered = m_RegistrationInitialized && registrationSettings.EnableRegistrationFineTuning;
            if (fineRegistered)
            {
                m_FineRegistrationProcessing.StartMeasure();
                int relX, relY;
                switch (registrationSettings.RegistrationFineTuningMethod_0_NCC_1_SSD_2_SAD)
                {
                    case 1:
                    case 2:
                        IRegistration fineRegistration = registrationSettings.RegistrationFineTuningMethod_0_NCC_1_SSD_2_SAD == 1 ? m_RegistrationSSD : m_RegistrationSAD;
                        Size searchRadius = new Size(registrationSettings.DisableXSynchronisation ? 0 : registrationSettings.RegistrationFineTuningSearchRadius.Width,
                                                     registrationSettings.DisableYSynchronisation ? 0 : registrationSettings.RegistrationFineTuningSearchRadius.Height);
                        fineRegistration.Process(stripedBitmapRingBufferSnapshot.MemoryPtr, stripedBitmapRingBufferSnapshot.Stride,
                                                 new Size(stripedBitmapRingBufferSnapshot.Width, stripedBitmapRingBufferSnapshot.RowsInUse),
                                                 new Rectangle(registrationSettings.RegistrationSampleZoneX + registration.RegX, registrationSettings.RegistrationSampleZoneY,
                                                               registrationSettings.RegistrationFineTuningWindowSizeWidth, registrationSettings.RegistrationFineTuningWindowSizeHeight),
                                                 searchRadius, stripedBitmapRingBufferSnapshot.TopLine, stripedBitmapRingBufferSnapshot.CircularRowsMask, false,
                                                 out Point shift, out double quality);
                        relX = shift.X;
                        relY = shift.Y;
                        CurrentFineRegistrationPrecision = quality;
                        break;
                    default:
                        CurrentFineRegistrationPrecision = fastNCCRegistration(stripedBitmapRingBufferSnapshot, repeatSettings, registration.RegX, out relX, out relY);
                        break;
                }
                fineTuningDelta = new sRegistration { RegX = relX, RegY = relY };
                registration.RegX += relX;
                registration.RegY += relY;
                stripedBitmapRingBufferSnapshot.Shift(relY);
                processedLines += relY;
                m_FineRegistrationProcessing.StopMeasure();
            }
            m_RegistrationXY = registration;

            // Without fine tuning no precision is measured (-1), so only the darkness decides.
            bool flashOff = m_WasteRemovalService.DetectWaste(processedLines, fineRegistered ? CurrentFineRegistrationPrecision : -1, HistogramActXData, acquisitionSettings.CameraRepeatHeightCorrected_lines);

            // A repeat counts as well registered when it is no flash off and, if fine tuned, its
            // precision is above the threshold; only then the next repeat searches narrowly.
            bool good = !flashOff && (!fineRegistered || CurrentFineRegistrationPrecision > FINE_REGISTRATION_PRECISION_THRESHOLD);
            currentTopLine = good ? stripedBitmapRingBufferSnapshot.TopLine : -1;

            RegistrationUpdated(this, new RegistrationUpdatedEventArgs { Registration = m_RegistrationXY, FineTuningDelta = fineTuningDelta, FineRegistrationPrecision = CurrentFineRegistrationPrecision });

            return (flashOff, !flashOff, true);
        }
    }
}
