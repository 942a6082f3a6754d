using System.Globalization;
using System.Resources;

namespace JalbeNix.QLink.Resources
{
    /// <summary>
    /// The QLink messages (Translations.resx).
    /// </summary>
    public class Translations
    {
        private static ResourceManager s_ResourceManager;

        public static ResourceManager ResourceManager =>
            s_ResourceManager ??= new ResourceManager("JalbeNix.QLink.Resources.Translations", typeof(Translations).Assembly);

        public static CultureInfo Culture { get; set; }

        /// <summary>"Roll {0} is in use by:"</summary>
        public static string ROLL_WARN_LOCKED => ResourceManager.GetString("ROLL_WARN_LOCKED", Culture);

        /// <summary>"Do you really want to reset roll {0}?"</summary>
        public static string WARNING_ROLL_RESET_CONFIRMATION => ResourceManager.GetString("WARNING_ROLL_RESET_CONFIRMATION", Culture);

        /// <summary>"QLink is not ready yet. Please wait until the orders are loaded."</summary>
        public static string QLINK_NOT_READY => ResourceManager.GetString("QLINK_NOT_READY", Culture);

        /// <summary>"This system has no QLink licence."</summary>
        public static string WARNING_NO_QLINK_LICENSE => ResourceManager.GetString("WARNING_NO_QLINK_LICENSE", Culture);

        /// <summary>"Production cannot start without an order."</summary>
        public static string NO_ORDER_NO_PRODUCTION => ResourceManager.GetString("NO_ORDER_NO_PRODUCTION", Culture);

        /// <summary>"QLink is offline: production cannot start."</summary>
        public static string QLINK_OFFLINE_PRODUCTION_ON => ResourceManager.GetString("QLINK_OFFLINE_PRODUCTION_ON", Culture);

        /// <summary>"Do you really want to leave production?"</summary>
        public static string WARNING_PRODUCTION_STATE_OFF => ResourceManager.GetString("WARNING_PRODUCTION_STATE_OFF", Culture);
    }
}
