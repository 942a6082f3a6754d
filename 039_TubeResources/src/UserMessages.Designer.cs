using System.Globalization;
using System.Resources;

namespace TubeResources
{
    /// <summary>
    /// The user messages of the program (UserMessages.resx).
    /// </summary>
    public class UserMessages
    {
        private static ResourceManager s_ResourceManager;

        public static ResourceManager ResourceManager =>
            s_ResourceManager ??= new ResourceManager("TubeResources.UserMessages", typeof(UserMessages).Assembly);

        public static CultureInfo Culture { get; set; }

        /// <summary>"No_Order"</summary>
        public static string NO_ORDER => ResourceManager.GetString("NO_ORDER", Culture);

        /// <summary>"None"</summary>
        public static string ROLL_STATE_NONE => ResourceManager.GetString("ROLL_STATE_NONE", Culture);

        /// <summary>"In production"</summary>
        public static string ROLL_STATE_PRODUCTION => ResourceManager.GetString("ROLL_STATE_PRODUCTION", Culture);

        /// <summary>"Pending"</summary>
        public static string ROLL_STATE_PENDING => ResourceManager.GetString("ROLL_STATE_PENDING", Culture);

        /// <summary>"Sealed"</summary>
        public static string ROLL_STATE_SEALED => ResourceManager.GetString("ROLL_STATE_SEALED", Culture);

        /// <summary>"Skipped"</summary>
        public static string ROLL_STATE_SKIPPED => ResourceManager.GetString("ROLL_STATE_SKIPPED", Culture);

        /// <summary>"Deleted"</summary>
        public static string ROLL_STATE_DELETED => ResourceManager.GetString("ROLL_STATE_DELETED", Culture);

        /// <summary>"Finished"</summary>
        public static string ROLL_STATE_FINISHED => ResourceManager.GetString("ROLL_STATE_FINISHED", Culture);

        /// <summary>"Archived"</summary>
        public static string ROLL_STATE_ARCHIVED => ResourceManager.GetString("ROLL_STATE_ARCHIVED", Culture);
    }
}
