using System.Reflection;

namespace JalbeNix.Vision.Data
{
    public static class PropertyResolver
    {
        /// <summary>
        /// A property is supported when the object has it and, if the object also has a bool
        /// property "&lt;name&gt;Supported" (of any visibility), that one is true.
        /// </summary>
        public static bool PropertyIsSupported(object settings, string propertyName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var type = settings.GetType();
            if (type.GetProperty(propertyName, flags) == null)
                return false;
            var supported = type.GetProperty(propertyName + "Supported", flags);
            return supported == null || (bool)supported.GetValue(settings);
        }
    }
}
