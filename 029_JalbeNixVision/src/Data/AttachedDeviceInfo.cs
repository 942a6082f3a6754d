/*
 * Identifies an attached camera by serial number and model. Two instances are equal only when both
 * strings match, and the hash uses the serial alone, so equal instances hash alike.
 */
namespace JalbeNix.Vision.Data
{
    public class AttachedDeviceInfo
    {
        public AttachedDeviceInfo(string serial, string model)
        {
            SerialNumber = serial;
            Model = model;
        }

        public string SerialNumber { get; private set; }
        public string Model { get; private set; }

        public override bool Equals(object obj)
        {
            var d = obj as AttachedDeviceInfo;
            if (d == null)
                return false;
            return string.Equals(SerialNumber, d.SerialNumber) && string.Equals(Model, d.Model);
        }

        public override int GetHashCode()
        {
            return SerialNumber.GetHashCode();
        }
    }
}
