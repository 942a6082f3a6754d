/*
 * UI contract for validating a distortion calibration image and for asking for a new one.
 */
using System;
using System.Drawing;
using TubeContracts.Infrastructure;

namespace JalbeNix.ServiceRegistry
{
    public interface IDistortionUIService : IInitializableService
    {
        void ValidateCalibration(Bitmap bitmap);

        event Action NewCalibrationImageRequested;
    }
}
