/*
 * Gives every enum value a GetDescription extension for display text.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace TubeContracts.Enums.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>The [Description] text of an enum value, else its name.</summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
            // Unlike the type converter, this returns an empty Description as is. It falls back to
            // the name only when the field or attribute is missing.
            return attribute?.Description ?? value.ToString();
        }
    }
}
