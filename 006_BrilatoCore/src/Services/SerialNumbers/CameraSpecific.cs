using System.Collections.Generic;

namespace Brilato.Core.Services.SerialNumbers
{
    /// <summary>
    /// What the camera families put in front of the number in their serial numbers.
    /// </summary>
    public static class CameraSpecific
    {
        public static readonly Dictionary<string, string> SerialNumberPrefixes = new Dictionary<string, string>
        {
            { "bluefox", "FF" },
            { "cougar", "CG" }
        };
    }
}
