/*
 * Groups five camera-related settings sections into one object whose public fields each start with
 * a fresh default instance, so a new object has no null sections; the class is marked obsolete in
 * favour of a newer settings type.
 */
using System;

namespace Brilato.Core
{
    /// <summary>
    /// With no error flag, code that still uses this class compiles with a warning rather than
    /// failing.
    /// </summary>
    [Obsolete("Use EagleViewSettings instead")]
    public class nqSystemSettingTraversingCamera
    {
        public JalbeNix.EagleView.Settings.EagleViewUserInterfaceSettings UserInterface = new JalbeNix.EagleView.Settings.EagleViewUserInterfaceSettings();
        public Brilato.Core.SystemSettings.EagleViewSyncLedsSettings SyncLeds = new Brilato.Core.SystemSettings.EagleViewSyncLedsSettings();
        public JalbeNix.EagleView.Settings.StepperMotor.EagleViewStepperMotorSettings StepperMotor = new JalbeNix.EagleView.Settings.StepperMotor.EagleViewStepperMotorSettings();
        public JalbeNix.EagleView.Settings.CameraImage.EagleViewCameraImageSettings CameraImage = new JalbeNix.EagleView.Settings.CameraImage.EagleViewCameraImageSettings();
        public JalbeNix.EagleView.Settings.EagleViewViewWindowSettings ViewWindow = new JalbeNix.EagleView.Settings.EagleViewViewWindowSettings();
    }
}
