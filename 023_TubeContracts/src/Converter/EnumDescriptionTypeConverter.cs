/*
 * Turns enum values into display strings through their member's Description attribute and hands
 * every other conversion to the base EnumConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace TubeContracts.Converter
{
    /// <summary>
    /// Shows an enum value by the Description (or LocalizedDescription) of its member.
    /// </summary>
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type)
            : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null)
            {
                // A combined flags value or an undefined number has no field of that name, so
                // GetField returns null and the plain ToString text is used.
                var field = value.GetType().GetField(value.ToString());
                // An empty description is treated like a missing one and falls back to the member
                // name.
                if (field != null && Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute description
                    && !string.IsNullOrEmpty(description.Description))
                {
                    return description.Description;
                }
                return value.ToString();
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
