/*
 * Declares delegate types for the core's handlers: trigger-offset changes, web-viewing setting
 * changes, new distance-monitoring result files, debug distance messages, a don't-show-again
 * toggle, double value changes and forced reference images.
 */
using Brilato.Core.InspectionConfig;
using TubeHardware;

namespace Brilato.Core
{
    public delegate void ChangeTriggerOffsetInMmHandler(double aDelta_mm, double aDistanceBetweenImages_mm, double aEncoderResolution_mm);

    public delegate void ChangeWebViewingSettingHandler(nqWebViewingSetting webViewingSetting, bool leftRightMirrorIsChanged);

    public delegate void CreateNewDistanceMonitoringResultFileHandler();

    public delegate void DebugSendDistanceBetweenImagesHandler(int pulses, ResetTriggerOffsetControl resetTriggerOffsetControl);

    public delegate void DontShowAgainToggler(bool aDontShowAgain);

    public delegate void DoubleAverageValueChangedHandler(double aOldValue, double aNewValue);

    public delegate void DoubleSenderHandler(double value);

    public delegate void ForceTakeNewReferenceImageHandler();
}
