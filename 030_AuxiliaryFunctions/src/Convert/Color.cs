using System.Globalization;
using System.Linq;

namespace AuxiliaryFunctions.Convert
{
    public static class Color
    {
        /// <summary>
        /// Reads a colour stored by name: a known colour name ("Cyan"), the hex ARGB form that
        /// System.Drawing.Color.Name gives for other colours ("7f7f0000"), or "{a;r;g;b}".
        /// </summary>
        public static System.Drawing.Color ResolveColorFromName(string name)
        {
            name = (name ?? string.Empty).Trim();
            if (name.StartsWith("{") && name.EndsWith("}"))
            {
                var parts = name.Trim('{', '}').Split(';').Select(p => int.Parse(p.Trim(), CultureInfo.InvariantCulture)).ToArray();
                return System.Drawing.Color.FromArgb(parts[0], parts[1], parts[2], parts[3]);
            }
            if (name.Length == 8 && int.TryParse(name, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int argb))
                return System.Drawing.Color.FromArgb(argb);
            return System.Drawing.Color.FromName(name);
        }
    }
}
