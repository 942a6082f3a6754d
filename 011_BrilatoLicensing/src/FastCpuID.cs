/*
 * Builds the 16 register bytes (EAX, EBX, ECX, EDX) of a processor query for leaf 0 or 1 from the
 * key-value lines of /proc/cpuinfo; any other leaf, a missing file or missing keys leave zeros.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Brilato.Licensing
{
    /// <summary>
    /// Stand-in for the processor query (CPUID): the registers EAX, EBX, ECX, EDX of leaf 0 (vendor)
    /// and leaf 1 (signature) as 16 bytes, read from /proc/cpuinfo where the system offers it;
    /// feature flags and other leaves read as zero.
    /// </summary>
    internal static class FastCpuID
    {
        public static byte[] Invoke(int leaf)
        {
            var regs = new byte[16];
            var info = ReadCpuInfo();
            if (leaf == 0)
            {
                BitConverter.GetBytes(ToInt(info, "cpuid level")).CopyTo(regs, 0);
                // Padding or cutting to exactly 12 ASCII bytes keeps the three 4-byte copies below
                // in range.
                var vendor = Encoding.ASCII.GetBytes((Get(info, "vendor_id") ?? string.Empty).PadRight(12).Substring(0, 12));
                Array.Copy(vendor, 0, regs, 4, 4);  // EBX
                Array.Copy(vendor, 8, regs, 8, 4);  // ECX
                Array.Copy(vendor, 4, regs, 12, 4); // EDX
            }
            else if (leaf == 1)
            {
                int family = ToInt(info, "cpu family"), model = ToInt(info, "model"), stepping = ToInt(info, "stepping");
                // Example: family 6, model 158 (0x9E), stepping 10 give EAX 0x000906EA: stepping
                // in bits 0-3, the model's low nibble in bits 4-7, its high nibble in bits 16-19.
                int eax = (stepping & 0xF) | ((model & 0xF) << 4) | ((model >> 4) << 16);
                // From family 15 up, bits 8-11 hold 15 and bits 20-27 the rest; family 23 gives
                // 0xF00 | 0x800000.
                eax |= family >= 0xF ? (0xF << 8) | ((family - 0xF) << 20) : family << 8;
                BitConverter.GetBytes(eax).CopyTo(regs, 0);
            }
            return regs;
        }

        private static Dictionary<string, string> ReadCpuInfo()
        {
            var info = new Dictionary<string, string>();
            if (!File.Exists("/proc/cpuinfo"))
                return info;
            // Reading stops at the first blank line, so only the first processor's block counts.
            foreach (var line in File.ReadLines("/proc/cpuinfo").TakeWhile(l => l.Trim().Length > 0))
            {
                var parts = line.Split(new[] { ':' }, 2);
                if (parts.Length == 2)
                    info[parts[0].Trim()] = parts[1].Trim();
            }
            return info;
        }

        private static string Get(Dictionary<string, string> info, string key) => info.TryGetValue(key, out var value) ? value : null;

        /// <summary>
        /// Missing or non-numeric values count as 0.
        /// </summary>
        private static int ToInt(Dictionary<string, string> info, string key) => int.TryParse(Get(info, key), out var value) ? value : 0;
    }
}
