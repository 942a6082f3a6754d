/*
 * Base of the pin function configs, read from and written to semicolon-separated text. The first
 * entry is a Functions name, and later entries belong to subclasses. FromText is the factory: it
 * returns DistanceConfig or ColoredDistanceConfig by function, and a plain FunctionConfig
 * otherwise. Equals compares only the function.
 */
using System;
using TubeContracts.Configuration;
using System.Xml.Serialization;
using TubeContracts.Pattern;
using System.Linq;

namespace JalbeNix.DigitalInput
{
    public class FunctionConfig : NotifyPropertyChanged, IFunctionConfig
    {
        private const Functions DEFAULT_FUNCTION = Functions.DefectClassification;

        /// <summary>
        /// Subclasses reach this through FromText, which has already parsed text[0]; if parsing
        /// fails here, Function keeps the enum's default value.
        /// </summary>
        public FunctionConfig(string[] text)
        {
            Functions function;
            if (Enum.TryParse(text[0], out function))
            {
                Function = function;
            }
        }

        private FunctionConfig(Functions func = DEFAULT_FUNCTION)
        {
            Function = func;
        }

        public Functions Function { get; private set; }

        public virtual string ToText()
        {
            return Function.ToString();
        }

        public virtual int RequiredParameters
        {
            get { return 1; }
        }

        /// <summary>
        /// Null or whitespace text becomes the default function. Enum.TryParse here is
        /// case-sensitive, so "distance" falls back to DefectClassification, while "IdColor;7.5"
        /// yields a red ColoredDistanceConfig with distance 7.5.
        /// </summary>
        internal static FunctionConfig FromText(string text)
        {
            var components = SplitText(text);

            Functions function;
            if (Enum.TryParse(components[0], out function))
            {
                switch (function)
                {
                    case Functions.Distance:
                        return new DistanceConfig(components);
                    case Functions.IdColor:
                        return new ColoredDistanceConfig(DigitalFlagType.IdColor, components);
                    case Functions.KeyColor:
                        return new ColoredDistanceConfig(DigitalFlagType.KeyColor, components);
                    case Functions.CertainColor:
                        return new ColoredDistanceConfig(DigitalFlagType.CertainColor, components);
                    default:
                        return new FunctionConfig(function);
                }
            }

            return new FunctionConfig();
        }

        public override bool Equals(object obj)
        {
            FunctionConfig other = obj as FunctionConfig;
            return
                other != null &&
                Function == other.Function;
        }

        public override int GetHashCode()
        {
            return "FunctionConfig".GetHashCode();
        }

        /// <summary>
        /// Split never returns an empty array, so components[0] always exists.
        /// </summary>
        private static string[] SplitText(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text.Split(new[] { ';' });
            }
            else
            {
                return new string[] { DEFAULT_FUNCTION.ToString() };
            }
        }

        /// <summary>
        /// string.Join only calls ToString on each item, so callers format numbers themselves; the
        /// result splits back apart in SplitText.
        /// </summary>
        protected static string Join(params object[] items)
        {
            return string.Join(";", items);
        }
    }
}
