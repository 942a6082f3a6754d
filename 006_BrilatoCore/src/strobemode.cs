/*
 * Defines a fixed set of strobe modes, each with an internal name, a display name and a shutter
 * mode number, and converts them to and from text. Each instance registers itself in lowercase
 * under both names when the static fields initialize. FromString accepts either name
 * case-insensitively, and the explicit casts and the type converter go through it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;
using NLog;

namespace Brilato.Core
{
    /// <summary>
    /// Implementation of a typeconverter for the Strobemode class
    /// </summary>
    public class nqStrobeModeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return (sourceType == typeof(string));
        }

        /// <summary>
        /// The value is cast to string, so a non-string throws; blank text gives Default, and
        /// unknown text throws InvalidCastException.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return (nqStrobeMode)((string)value);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return (destinationType == typeof(string));
        }

        /// <summary>
        /// Returns the internal name whatever destination type is asked for; null stays null.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value != null)
                return (string)((nqStrobeMode)value);
            else
                return null;
        }
    }

    /// <summary>
    /// Class containing an enumeration of a nqStrobeMode
    /// </summary>
    [TypeConverter(typeof(nqStrobeModeConverter))]
    public sealed class nqStrobeMode
    {
        private static readonly List<string> GUINamesList = new List<string>();

        private readonly string name;
        private readonly string defaultGUIName;
        private readonly uint shutterMode;

        private static readonly Dictionary<string, nqStrobeMode> instanceName = new Dictionary<string, nqStrobeMode>();
        private static readonly Dictionary<string, nqStrobeMode> instanceGUI = new Dictionary<string, nqStrobeMode>();
        /// <summary>
        /// Static fields initialize in textual order, so the list and both dictionaries must stay
        /// declared above these instances, whose constructors fill them.
        /// </summary>
        public static readonly nqStrobeMode Classic = new nqStrobeMode("Classic", "Classic mode", 2);
        public static readonly nqStrobeMode Expert = new nqStrobeMode("Expert", "Expert mode", 64);
        /// <summary>
        /// An alias of Classic, not a new instance, so it registers no names.
        /// </summary>
        public static readonly nqStrobeMode Default = Classic;

        private nqStrobeMode(string name, string GUI, uint ShutterMode)
        {
            this.name = name;
            defaultGUIName = GUI;
            shutterMode = ShutterMode;
            instanceName[name.ToLowerInvariant()] = this;
            instanceGUI[GUI.ToLowerInvariant()] = this;
            GUINamesList.Add(GUI);
        }

        public override string ToString()
        {
            return name;
        }

        public string ToGuiString()
        {
            return defaultGUIName;
        }

        private static string[] GUINamesStrings;

        /// <summary>
        /// Builds the array on the first call and returns that same array afterwards, so changing
        /// an element changes it for all callers; the order is construction order, Classic's
        /// display name before Expert's.
        /// </summary>
        public static string[] GUINames()
        {
            if (GUINamesStrings == null)
            {
                GUINamesStrings = GUINamesList.ToArray();
            }

            return GUINamesStrings;
        }

        /// <summary>
        /// Casts a StrobeMode to a string
        /// </summary>
        /// <param name="nqStrobeMode"></param>
        /// <returns></returns>
        public static explicit operator string(nqStrobeMode nqStrobeMode)
        {
            if (nqStrobeMode == null)
            {
                throw new ArgumentNullException(nameof(nqStrobeMode));
            }
            return nqStrobeMode.name;
        }

        /// <summary>
        /// Casts a string to a StrobeMode
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static explicit operator nqStrobeMode(string str)
        {
            return FromString(str);
        }

        [XmlIgnore]
        public uint ShutterMode => shutterMode;

        /// <summary>
        /// Internal names are tried before display names, so 'classic' and 'Classic mode' both give
        /// Classic.
        /// </summary>
        public static nqStrobeMode FromString(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return Default;
            }

            if (instanceName.TryGetValue(str.ToLowerInvariant(), out var mode))
            {
                return mode;
            }
            if (instanceGUI.TryGetValue(str.ToLowerInvariant(), out mode))
            {
                return mode;
            }
            throw new InvalidCastException();
        }
    }
}
