/*
 * Defines a closed set of image file formats, BMP and JPEG, as singleton objects that each carry a
 * short name, a display name, a file suffix and an integer code. It converts them to and from
 * strings, integers and System.Drawing ImageFormat values. The private constructor registers each
 * instance in static lookup tables keyed by lower-cased name, lower-cased display name and code,
 * and FromString, FromInt32 and the explicit casts read those tables. A TypeConverter wraps the
 * string casts so TypeDescriptor-based code can round-trip a format as its short name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Linq;
using System.Xml.Serialization;

namespace Brilato.Core
{
    public class ImageFileFormatConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string);
        }
        /// <summary>
        /// Goes through the explicit string cast and so through FromString: a blank string yields
        /// Default, an unknown name throws InvalidCastException, and a value that is not a string
        /// fails the (string) cast.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            return (ImageFileFormat)(string)value;
        }
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string);
        }
        /// <summary>
        /// Returns the short name, e.g. "JPG" for JPEG. The null check comes first because the
        /// explicit string operator throws ArgumentNullException on null.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (value != null)
                return (string)(ImageFileFormat)value;

            else return null;
        }
    }

    /// <summary>
    /// The attribute lets TypeDescriptor.GetConverter return ImageFileFormatConverter for this
    /// type.
    /// </summary>
    [TypeConverterAttribute(typeof(ImageFileFormatConverter))]
    public sealed class ImageFileFormat
    {
        private readonly string name;
        private readonly int value;
        private readonly string defaultGUIName;
        /// <summary>
        /// Snapshot of GUINamesList, filled on the first GUINames call and reused afterwards.
        /// </summary>
        private static string[] GUINamesStrings = null;
        /// <summary>
        /// These static tables must stay declared above BMP and JPEG: static fields initialize in
        /// textual order, so they already exist when the BMP and JPEG constructors register into
        /// them; otherwise those registrations would reach null collections.
        /// </summary>
        private static readonly List<string> GUINamesList = new List<string>();
        private static readonly Dictionary<string, ImageFileFormat> instanceName = new Dictionary<string, ImageFileFormat>();
        private static readonly Dictionary<string, ImageFileFormat> instanceGUI = new Dictionary<string, ImageFileFormat>();
        private static readonly Dictionary<int, ImageFileFormat> instanceValue = new Dictionary<int, ImageFileFormat>();
        public string Suffix { get; private set; }
        public static readonly ImageFileFormat BMP = new ImageFileFormat(0, "BMP", "Bmp image", ".bmp");
        public static readonly ImageFileFormat JPEG = new ImageFileFormat(1, "JPG", "Jpeg image", ".jpg");
        /// <summary>
        /// An alias of JPEG, not a separate instance; blank strings and unsupported names fall back
        /// to it.
        /// </summary>
        public static readonly ImageFileFormat Default = JPEG;
        
        public ImageFormat WindowsImageFormat
        {
            get
            {
                ImageFormat format;

                // Only the BMP code maps to ImageFormat.Bmp; every other code, which here means
                // JPEG, maps to ImageFormat.Jpeg.
                if (value == BMP.value)
                    format = ImageFormat.Bmp;

                else
                    format = ImageFormat.Jpeg;

                return format;
            }
        }

        private ImageFileFormat(int value, String name, String GUI, String suffix)
        {
            this.name = name;
            this.value = value;
            this.defaultGUIName = GUI;
            this.Suffix = suffix;

            // Keys are lower-cased with the invariant culture so FromString matches regardless of
            // case. A repeated key would overwrite the earlier entry, while GUINamesList would
            // still gain a second element.
            instanceName[name.ToLowerInvariant()] = this;
            instanceValue[value] = this;
            instanceGUI[GUI.ToLowerInvariant()] = this;
            GUINamesList.Add(GUI);
        }

        /// <summary>
        /// Accepts only the short names, case-insensitively, and returns the input unchanged with
        /// its own casing: "bmp" returns "bmp", while "jpeg", "Jpeg image", null and "" all return
        /// "JPG".
        /// </summary>
        public static string CheckIfSupported(string format)
        {
            if (!String.IsNullOrEmpty(format))
                if (format.ToUpperInvariant() == BMP.name.ToUpperInvariant() || format.ToUpperInvariant() == JPEG.name.ToUpperInvariant())
                {
                    return format;
                }

            return Default.name;
        }

        public override string ToString()
        {
            return name;
        }

        public string ToGuiString()
        {
            return defaultGUIName;
        }

        /// <summary>
        /// Caches the array on the first call. The constructor is private and runs only for BMP and
        /// JPEG during static initialization, so the cached array holds both display names in
        /// declaration order, BMP then JPEG.
        /// </summary>
        public static String[] GUINames()
        {
            if (GUINamesStrings == null)
            {
                GUINamesStrings = GUINamesList.ToArray();
            }

            return GUINamesStrings;
        }

        /// <summary>
        /// Converts a ImageFileFormat-object to a String.
        /// </summary>
        public static explicit operator String(ImageFileFormat format)
        {
            if (format == null)
                throw new ArgumentNullException("format");

            return format.name;
        }

        /// <summary>
        /// Converts a String to an ImageFileFormat-object.
        /// </summary>
        public static explicit operator ImageFileFormat(String str)
        {
            return FromString(str);
        }

        /// <summary>
        /// Tries the short name first, then the display name, both case-insensitively: "jpg" and
        /// "Jpeg image" give JPEG, null or whitespace gives Default, and anything else, such as
        /// "png", throws InvalidCastException.
        /// </summary>
        public static ImageFileFormat FromString(String str)
        {
            if(String.IsNullOrWhiteSpace(str))
            {
                return Default;
            }

            ImageFileFormat retVal;
            if (instanceName.TryGetValue(str.ToLowerInvariant(), out retVal))
            {
                return retVal;
            }
            else if (instanceGUI.TryGetValue(str.ToLowerInvariant(), out retVal))
            {
                return retVal;
            }

            throw new InvalidCastException();
        }

        /// <summary>
        /// Converts an int to an ImageFileFormat-object.
        /// </summary>
        public static explicit operator ImageFileFormat(int val)
        {
            return FromInt32(val);
        }

        /// <summary>
        /// Maps the integer code: 0 gives BMP, 1 gives JPEG, and any other value throws
        /// InvalidCastException.
        /// </summary>
        public static ImageFileFormat FromInt32(int val)
        {
            ImageFileFormat retVal;
            if (instanceValue.TryGetValue(val, out retVal))
            {
                return retVal;
            }

            throw new InvalidCastException();
        }
    }
}
