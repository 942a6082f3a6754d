/*
 * Converts nqEdgeEnhancement values to and from strings for PropertyGrid editing, using the
 * conversion operators of nqEdgeEnhancement.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Brilato.Core
{
    /// <summary>
    /// Type converter is required to use EdgeEnhancement SDK structure with PropertyGrid control.
    /// </summary>
    public class nqEdgeEnhancementConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string);
        }
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string name = (String)value;
            // Relies on an explicit conversion operator from string defined on nqEdgeEnhancement.
            nqEdgeEnhancement pt = (nqEdgeEnhancement)name;
            return pt;
        }
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string);
        }
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // A null value yields null, because destinationType is set to null and then returned.
            if (value == null)
                destinationType = null;
            else
            {
                nqEdgeEnhancement pt = (nqEdgeEnhancement)value;
                string name = (string)pt;
                return name;
            }
            return destinationType;
        }
    }
}
