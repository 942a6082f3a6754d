/*
 * Builds two-byte flash-duration commands for a camera's IO expander and writes them through an
 * II2C handle taken from the camera. AssignFromCamera must run first, because every send goes
 * through that handle. Each duration command is written twice, with bit 0 first low and then high.
 * After that the registered IO control board, if present, is asked to force a refresh.
 */
using System;
using Brilato.Core.Illumination;
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;
using TubeContracts.Enums;
using TubeContracts.Hardware;

namespace JalbeNix.CameraLogic.I2c
{
    public class I2cFlashControl
    {
        private const byte IOExpanderAddressForMasterCamera = 0x40;
        private const byte IOExpanderAddressForTraversingCamera = 0x42;
        private const double FpgaFlashTimingFactor = 1.25;
        private II2C i2c;
        public II2C I2C => i2c;
        /// <summary>
        /// Always binds to the master camera's expander address. Until this runs, i2c is null and
        /// any send throws NullReferenceException.
        /// </summary>
        public void AssignFromCamera(IAcquisitionDevice camera)
        {
            i2c = camera.CreateI2cObject(IOExpanderAddressForMasterCamera);
        }

        public void SendTestData(ushort data)
        {
            // High byte goes first, so 0x1234 is sent as {0x12, 0x34}.
            var cmd = new[]{(byte)(data >> 8), (byte)(data)};

            i2c.Write(cmd);
        }

        internal void SendData(params byte[] bytes)
        {
            i2c.Write(bytes);
        }

        public void ConfigureGpioForI2c()
        {
            i2c.ConfigureGPIOForI2C();
        }

        public void SendFlashDurationForEagleViewCamera(IlluminationDevice device, TimeSpan flashDuration)
        {
            SendFlashDuration(GetDeviceByte(device), 4, GetFlashDurationForFpga(flashDuration));
        }

        public void SendFlashDurationForStrobeCamera(IlluminationDevice device, TimeSpan flashDuration)
        {
            SendFlashDuration(GetDeviceByte(device), 2, GetFlashDurationForFpga(flashDuration));
        }

        private static uint GetFlashDurationForFpga(TimeSpan flashDuration)
        {
            return (uint)(IlluminationTimingsCalculator.Instance.ToMicrons(flashDuration) * FpgaFlashTimingFactor);
        }

        private static byte GetDeviceByte(IlluminationDevice device)
        {
            // Shifts the device number left by one place, which leaves bit 0 clear. For example,
            // device value 3 gives 0x06.
            return (byte)((int)device << 1);
        }

        private void SendFlashDuration(byte byte0, byte byte1, uint flashDuration)
        {
            // Only duration bits 2–7 are kept. A duration of 0x1FF merges 0xFC into the selector
            // 4, giving 0xFC on the first write and 0xFD on the second.
            byte1 |= (byte)(flashDuration & 0xfc);
            byte1 = (byte)(byte1 & 0xfe);
            SendData(byte0, byte1);
            byte1 = (byte)(byte1 | 1);
            SendData(byte0, byte1);
            ioControl?.Refresh(true);
        }

        private IIOControl ioControl => ServiceExtensions.Services[ServiceType.IoControlBoard] as IIOControl;
    }
}
