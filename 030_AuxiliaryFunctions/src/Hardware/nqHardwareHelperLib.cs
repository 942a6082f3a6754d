using Microsoft.Win32;

namespace AuxiliaryFunctions.Hardware
{
    /// <summary>
    /// Reads what the monitors report about themselves (EDID) from the registry.
    /// </summary>
    public static class nqHardwareHelperLib
    {
        /// <summary>
        /// The physical size in millimetres of the monitor with the given device id (the model
        /// part of a display's DeviceID, e.g. "DEL4065"), from the first detailed timing
        /// descriptor of its EDID. The sizes stay as given when no EDID is found.
        /// </summary>
        public static void GetSizeForDevID(string devId, ref int horzSize, ref int vertSize)
        {
            using (var display = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\DISPLAY\" + devId))
            {
                if (display == null)
                    return;
                foreach (var instance in display.GetSubKeyNames())
                {
                    using (var parameters = display.OpenSubKey(instance + @"\Device Parameters"))
                    {
                        if (!(parameters?.GetValue("EDID") is byte[] edid) || edid.Length < 69)
                            continue;
                        // Bytes 66/67 hold the low 8 bits of width/height in mm, byte 68 their
                        // upper 4 bits each.
                        int horz = ((edid[68] & 0xF0) << 4) | edid[66];
                        int vert = ((edid[68] & 0x0F) << 8) | edid[67];
                        if (horz > 0 && vert > 0)
                        {
                            horzSize = horz;
                            vertSize = vert;
                            return;
                        }
                    }
                }
            }
        }
    }
}
