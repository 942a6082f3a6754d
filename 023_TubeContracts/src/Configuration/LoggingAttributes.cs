using System;

namespace TubeContracts.Configuration
{
    /// <summary>
    /// The settings logger leaves this member out of its records.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class NoLoggingAttribute : Attribute
    {
    }

    /// <summary>
    /// The settings logger records this property even though it has no setter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ForceLoggingAttribute : Attribute
    {
    }
}
