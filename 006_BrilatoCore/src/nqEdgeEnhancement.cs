/*
 * Defines a closed set of edge enhancement levels (None, Weak, Medium, Strong) as static
 * instances. Each carries a serialized name, a GUI display name, an integer value and a sharpen
 * amount. Each private constructor call registers its instance in case-insensitive name and GUI
 * lookup tables, an integer table and an ordered list of display names. Explicit casts from string
 * or int then resolve to these shared instances rather than creating new ones. Default is an alias
 * of None, so a reference comparison with None also matches Default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brilato.Core
{
    /// <summary>
    /// Routes System.ComponentModel conversions of this type through nqEdgeEnhancementConverter.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(nqEdgeEnhancementConverter))]
    public sealed class nqEdgeEnhancement
    {
        #region Members
        private readonly string name;
        private readonly int value;
        private readonly string defaultGUIName;
        private readonly uint sharpenValue;

        #endregion

        #region Variables
        // The lookup tables come before the instances: static initializers run in textual order,
        // and the constructor registers each instance in them.
        private static readonly List<string> GUINamesList = new List<string>();
        /// <summary>
        /// Keys are upper-cased with ToUpperInvariant, so every lookup must upper-case its input
        /// the same way.
        /// </summary>
        private static readonly Dictionary<string, nqEdgeEnhancement> instanceName = new Dictionary<string, nqEdgeEnhancement>();
        private static readonly Dictionary<string, nqEdgeEnhancement> instanceGUI = new Dictionary<string, nqEdgeEnhancement>();
        /// <summary>
        /// Weak, Medium and Strong all use value 1, so this table holds only the instance
        /// registered last for 1, which is Strong.
        /// </summary>
        private static readonly Dictionary<int, nqEdgeEnhancement> instanceValue = new Dictionary<int, nqEdgeEnhancement>();
        /// <summary>
        /// Sharpen amounts rise 0, 4, 7, 9 from None to Strong.
        /// </summary>
        public static readonly nqEdgeEnhancement None = new nqEdgeEnhancement(0, "NONE", "None", 0U);
        public static readonly nqEdgeEnhancement Weak = new nqEdgeEnhancement(1, "WEAK", "Weak", 4U);
        public static readonly nqEdgeEnhancement Medium = new nqEdgeEnhancement(1, "MEDIUM", "Medium", 7U);
        public static readonly nqEdgeEnhancement Strong = new nqEdgeEnhancement(1, "STRONG", "Strong", 9U);
        public static readonly nqEdgeEnhancement Default = None;

        #endregion Variables

        #region Constructors

        #region Ctors
        /// <summary>
        /// Excplicit private ctor!
        /// </summary>
        /// <param name="name">full name</param>
        /// <remarks>name is case insensitive</remarks>
        private nqEdgeEnhancement(int value, string name, string GUI, uint SharpenValue)
        {
            this.name = name;
            this.value = value;
            this.defaultGUIName = GUI;
            this.sharpenValue = SharpenValue;

            // Indexer assignment instead of Add means a repeated key overwrites the earlier entry
            // instead of throwing during static initialization.
            instanceName[name.ToUpperInvariant()] = this;
            instanceValue[value] = this;
            instanceGUI[GUI.ToUpperInvariant()] = this;

            // List order follows declaration order: None, Weak, Medium, Strong.
            GUINamesList.Add(GUI);
        }

        #endregion Ctors
        #endregion Constructors

        #region Overrides
        /// <summary>
        /// Returns the serialized name such as "MEDIUM", while ToGuiString returns the display text
        /// "Medium".
        /// </summary>
        public override string ToString()
        {
            return this.name;
        }
        public string ToGuiString()
        {
            return this.defaultGUIName;
        }
        #endregion Overrides

        #region Operators
        public static explicit operator string(nqEdgeEnhancement nqEdgeEnhancement)
        {
            if (nqEdgeEnhancement == null)
                throw new ArgumentNullException("nqEdgeEnhancement");

            return nqEdgeEnhancement.name;
        }

        /// <summary>
        /// Built once on the first GUINames call and then reused, so every later call returns the
        /// same array object.
        /// </summary>
        static private string[] GUINamesStrings = null;
        public static string[] GUINames()
        {
            if (GUINamesStrings == null)
            {
                GUINamesStrings = GUINamesList.ToArray();
            }
            return GUINamesStrings;
        }

        /// <summary>
        /// Null, empty or whitespace yields Default. Otherwise the serialized name is tried first,
        /// then the GUI name, both case-insensitively: "medium" upper-cases to "MEDIUM" and returns
        /// Medium. Any other text throws InvalidCastException.
        /// </summary>
        public static explicit operator nqEdgeEnhancement(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return Default;
            }

            nqEdgeEnhancement res;
            if (instanceName.TryGetValue(str.ToUpperInvariant(), out res))
            {
                return res;
            }
            if (instanceGUI.TryGetValue(str.ToUpperInvariant(), out res))
            {
                return res;
            }
            throw new InvalidCastException();
        }

        /// <summary>
        /// Matches the integer value only: 0 gives None, 1 gives the instance registered last for
        /// it, and any other number throws InvalidCastException.
        /// </summary>
        public static explicit operator nqEdgeEnhancement(int val)
        {
            if (instanceValue.TryGetValue(val, out var res))
            {
                return res;
            }
            throw new InvalidCastException();
        }
        #endregion Operators

        #region XmlSerialization
        /// <summary>
        /// Read-only and excluded from XML serialization.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public uint SharpenValue
        {
            get { return this.sharpenValue; }
        }

        #endregion XmlSerialization
    }
}
