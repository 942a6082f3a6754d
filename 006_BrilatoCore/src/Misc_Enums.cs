/*
 * Holds a timer mode choice, a timer period range, and a fixed-size character buffer struct
 * intended for native layout.
 */
namespace Brilato.Core
{
    public enum TimerMode { OneShot, Periodic }

    public struct TimerCaps
    {
        public uint periodMin;
        public uint periodMax;
    };

    public struct nqFixedString
    {
        /// <summary>
        /// The size is 2 * 200 = 400 bytes, which leaves room for 200 two-byte chars after the
        /// first field.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 2 * MaxLength)]
        [System.Runtime.CompilerServices.UnsafeValueType]
        public struct ch
        {
            public char FixedElementField;
        }

        public ch str;
        internal const int MaxLength = 200;
    }
}
