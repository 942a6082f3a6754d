/*
 * Parses a compact timestamp string into an assembly-level attribute and reads it back through
 * reflection, returning default(DateTime) when an assembly does not carry the attribute.
 */
using System;
using System.Globalization;
using System.Reflection;

[AttributeUsage(AttributeTargets.Assembly)]
internal class BuildDateAttribute : Attribute
{
    public BuildDateAttribute(string value)
    {
        // The value must match exactly 14 digits in this layout, or ParseExact throws when the
        // attribute is read.
        DateTime = DateTime.ParseExact(value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None);
    }

    public DateTime DateTime { get; }

    public static DateTime GetExecutingBuildDate()
    {
        return GetBuildDate(Assembly.GetExecutingAssembly());
    }

    public static DateTime GetBuildDate(Assembly assembly)
    {
        var attribute = assembly.GetCustomAttribute<BuildDateAttribute>();
        return attribute == null ? default(DateTime) : attribute.DateTime;
    }
}
