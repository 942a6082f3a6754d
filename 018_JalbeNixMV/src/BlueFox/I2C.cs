/*
 * Wraps the camera's I2C control for one fixed device address. Writes go straight to the driver,
 * and GPIO setup is passed on to the camera.
 */
using mv.impact.acquire.GenICam;
using JalbeNix.Vision.Contracts;

namespace JalbeNix.MV.BlueFox
{
    /// <summary>
    /// Writes to one device address on the camera's I2C bus.
    /// </summary>
    internal class I2C : II2C
    {
        private readonly Camera camera;
        private readonly byte address;
        private readonly I2cControl control;

        public I2C(Camera camera, byte address)
        {
            this.camera = camera;
            this.address = address;
            // One I2cControl per instance, bound to the camera's device for its whole lifetime.
            control = new I2cControl(camera.Device);
        }

        public void Write(byte[] data)
        {
            control.write(address, data);
        }

        public void ConfigureGPIOForI2C()
        {
            camera.ConfigureGPIOForI2C();
        }
    }
}
