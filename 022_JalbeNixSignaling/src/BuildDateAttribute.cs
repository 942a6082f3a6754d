/// <summary>
/// Assembly-level attribute holding a build timestamp parsed from a "yyyyMMddHHmmss" string with
/// invariant culture; the static helpers read it back from an assembly through reflection.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Assembly)]
class BuildDateAttribute : System.Attribute
{
    public BuildDateAttribute(string value)
    {
        DateTime = System.DateTime.ParseExact(value, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
    }

    public System.DateTime DateTime { get; }

    public static System.DateTime GetExecutingBuildDate()
    {
        return GetBuildDate(System.Reflection.Assembly.GetExecutingAssembly());
    }

    public static System.DateTime GetBuildDate(System.Reflection.Assembly assembly)
    {
        var buildDateAttribute = System.Reflection.CustomAttributeExtensions.GetCustomAttribute<BuildDateAttribute>(assembly);
        // An assembly without the attribute yields default(DateTime), which is DateTime.MinValue,
        // instead of throwing.
        return buildDateAttribute?.DateTime ?? default(System.DateTime);
    }
}
