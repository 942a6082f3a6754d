/*
 * Extension methods that let callers ask an ILicenseService about one feature, or a combination of
 * features, with a single call. Each result comes straight from IsLicenseFeatureEnabled with
 * nothing cached, so it always follows the service's current answer.
 */
namespace Brilato.Licensing.Extensions
{
    /// <summary>
    /// The feature combinations the parts ask the licence service for.
    /// </summary>
    public static class LicenseServiceExtensions
    {
        public static bool IsQLinkRewinder(this ILicenseService service) => service.IsLicenseFeatureEnabled(Licenses.QLinkRewinder);

        /// <summary>
        /// True if either licence is enabled; the || short-circuits, so Archiver is queried only
        /// when Press is off.
        /// </summary>
        public static bool IsQLinkPressOrArchiver(this ILicenseService service) =>
            service.IsLicenseFeatureEnabled(Licenses.QLinkPress) || service.IsLicenseFeatureEnabled(Licenses.QLinkArchiver);

        public static bool IsRunningWorkflow(this ILicenseService service) => service.IsLicenseFeatureEnabled(Licenses.QLinkWorkflow);

        public static bool IsDistanceMonitoringEnabled(this ILicenseService service) => service.IsLicenseFeatureEnabled(Licenses.DistanceMonitoring);

        public static bool IsDynamicRollmapEnabled(this ILicenseService service) => service.IsLicenseFeatureEnabled(Licenses.DynamicRollMap);

        public static bool IsMultiMonitorSupportEnabled(this ILicenseService service) => service.IsLicenseFeatureEnabled(Licenses.MultiMonitorSupport);

        /// <summary>
        /// Managing a roll includes reading it.
        /// </summary>
        public static bool IsReadableQLink(this ILicenseService service) =>
            service.IsLicenseFeatureEnabled(Licenses.LicFLEXQLinkReadRoll) || service.IsWritableQLink();

        /// <summary>
        /// IsReadableQLink also relies on this check, so changing it changes who can read rolls
        /// too.
        /// </summary>
        public static bool IsWritableQLink(this ILicenseService service) => service.IsLicenseFeatureEnabled(Licenses.LicFLEXQLinkManageRoll);
    }
}
