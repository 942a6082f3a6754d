/*
 * Routes the II2CGeneric operations either to the older stripe and traversing I2C handles or, when
 * the camera settings enable vision, to the IO control board. The vision flag is read from the
 * settings on every call. In vision mode the 5M240 operations throw NotImplementedException. The
 * 5M570 refresh throws in both modes.
 */
using System;
using JalbeNix.CameraLogic.I2c;
using JalbeNix.ServiceRegistry;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using TubeHardware;

namespace JalbeNix.CameraLogic
{
    public class I2cGeneric : II2CGeneric
    {
        private readonly II2C i2cStripeOld;
        private readonly II2C i2cTraversingOld;
        private readonly I2cFlashControl i2cStripeVision;
        private readonly IIOControl ioController;

        private bool VISION
        {
            get { return m_CameraSettings.UseVision; }
        }

        /// <summary>
        /// Resolved once, before the constructor body runs. If the settings entry is not an
        /// ICameraSettings, this is null and any VISION read throws.
        /// </summary>
        private ICameraSettings m_CameraSettings = ServiceExtensions.Settings[SettingsType.Camera] as ICameraSettings;

        public I2cGeneric(II2C i2cStripeOld, II2C i2cTraversingOld, I2cFlashControl i2cStripeVision, IIOControl ioController)
        {
            this.i2cStripeOld = i2cStripeOld;
            this.i2cStripeVision = i2cStripeVision;
            this.i2cTraversingOld = i2cTraversingOld;
            this.ioController = ioController;
        }

        public int RefreshIOSpecialStrobed_5M240(byte special)
        {
            if (VISION)
                throw new NotImplementedException();
            return i2cStripeOld.RefreshIOSpecialStrobed_5M240(special);
        }

        public int RefreshIOSpecialStrobed_5M570(IlluminationDevice device, byte special1)
        {
            throw new NotImplementedException();
        }

        public int SelectFlashDuration_5M240(int selectedIndex)
        {
            if (VISION)
                throw new NotImplementedException();
            return i2cStripeOld.SelectFlashDuration_5M240(selectedIndex);
        }

        public void SendIOExpanderOfCamera4InstructionWithClockSignal(ushort instructionFlag, ushort instruction)
        {
            // Always goes to the traversing handle, whatever the vision setting.
            i2cTraversingOld.SendIOExpanderOfCamera4InstructionWithClockSignal(instructionFlag, instruction);
        }

        public void SendMasterInitialI2CInstructions(int flashDurationIndex, bool invertEncoderDirection, bool isFpga5M570)
        {
            if (VISION)
            {
                // In vision mode this only drives the Sides_Flips pin high or low from
                // invertEncoderDirection and sends it at once. The flash duration index and the
                // FPGA flag are not used on this path.
                ioController.SetIO(IOPins.Sides_Flips, invertEncoderDirection, true);
                return;
            }

            i2cStripeOld.SendMasterInitialI2CInstructions(flashDurationIndex, invertEncoderDirection, isFpga5M570);
        }
    }
}
