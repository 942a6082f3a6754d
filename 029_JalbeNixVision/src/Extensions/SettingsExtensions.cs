/*
 * Lets callers ask whether a named property is supported, as an extension method on four settings
 * and statistics interfaces.
 */
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Data;

namespace JalbeNix.Vision.Extensions
{
    public static class SettingsExtensions
    {
        /// <summary>
        /// Each overload forwards its arguments unchanged to PropertyResolver.PropertyIsSupported.
        /// Separate overloads let settings.PropertyIsSupported(name) compile on each of these
        /// interface types, while the decision itself rests entirely with PropertyResolver.
        /// </summary>
        public static bool PropertyIsSupported(this ICameraSettings settings, string propertyName)
        {
            return PropertyResolver.PropertyIsSupported(settings, propertyName);
        }

        public static bool PropertyIsSupported(this IGainSettings settings, string propertyName)
        {
            return PropertyResolver.PropertyIsSupported(settings, propertyName);
        }

        public static bool PropertyIsSupported(this IBlackLevelSettings settings, string propertyName)
        {
            return PropertyResolver.PropertyIsSupported(settings, propertyName);
        }

        public static bool PropertyIsSupported(this IAcquisitionStatistics settings, string propertyName)
        {
            return PropertyResolver.PropertyIsSupported(settings, propertyName);
        }
    }
}
