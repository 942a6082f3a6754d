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

        /// <summary>"Production"</summary>
        public static string PRODUCTION => ResourceManager.GetString("PRODUCTION", Culture);

        /// <summary>"Production of roll"</summary>
        public static string PRODUCTION_OF_ROLL => ResourceManager.GetString("PRODUCTION_OF_ROLL", Culture);

        /// <summary>"Please enter the name of the roll before it is reset."</summary>
        public static string ROLL_WARN_ENTER_NAME_FIRST => ResourceManager.GetString("ROLL_WARN_ENTER_NAME_FIRST", Culture);

        /// <summary>"The roll cannot be reset while the rewinder is synchronized."</summary>
        public static string ROLL_RESET_FORBIDDEN => ResourceManager.GetString("ROLL_RESET_FORBIDDEN", Culture);

        /// <summary>"The defect could not be read from the defect file."</summary>
        public static string DEFECTFILE_READ_DEFECT_FAILED => ResourceManager.GetString("DEFECTFILE_READ_DEFECT_FAILED", Culture);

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

        /// <summary>"Please set the knives to the lane positions and confirm."</summary>
        public static string ASK_FOR_SETTING_LANES => ResourceManager.GetString("ASK_FOR_SETTING_LANES", Culture);

        /// <summary>"A lane is narrower than 14 mm. Please correct the knife positions."</summary>
        public static string BOUNDARIES_TOO_NARROW => ResourceManager.GetString("BOUNDARIES_TOO_NARROW", Culture);

        /// <summary>"Do you really want to confirm these knife positions?"</summary>
        public static string REALLY_CONFIRM_FASTCUT => ResourceManager.GetString("REALLY_CONFIRM_FASTCUT", Culture);

        /// <summary>"Do you really want to cancel setting the lanes?"</summary>
        public static string REALLY_CANCEL_FASTCUT => ResourceManager.GetString("REALLY_CANCEL_FASTCUT", Culture);

        /// <summary>"Daughter roll widths:"</summary>
        public static string DOUGHTER_ROLL_WIDTH => ResourceManager.GetString("DOUGHTER_ROLL_WIDTH", Culture);

        /// <summary>"unknown (trim knife off)"</summary>
        public static string UNKNOWN_TRIM_KNIFE_OFF => ResourceManager.GetString("UNKNOWN_TRIM_KNIFE_OFF", Culture);

        /// <summary>"Trim knives:"</summary>
        public static string TRIM_KNIFE => ResourceManager.GetString("TRIM_KNIFE", Culture);

        /// <summary>"Knives:"</summary>
        public static string KNIFE => ResourceManager.GetString("KNIFE", Culture);

        /// <summary>"Averaging reference: repeat {0} of {1}" (repeat, repeats to average)</summary>
        public static string AVERAGING_COUNT => ResourceManager.GetString("AVERAGING_COUNT", Culture);

        /// <summary>"Reference averaging done"</summary>
        public static string AVERAGING_DONE => ResourceManager.GetString("AVERAGING_DONE", Culture);

        /// <summary>"Settings changed: the reference averaging starts again"</summary>
        public static string AVERAGING_RESET_REQUIRED => ResourceManager.GetString("AVERAGING_RESET_REQUIRED", Culture);

        /// <summary>"Reference averaging stopped: inspection was switched off"</summary>
        public static string AVERAGING_STOPPED => ResourceManager.GetString("AVERAGING_STOPPED", Culture);

        /// <summary>"Camera paused"</summary>
        public static string CAMERA_PAUSED => ResourceManager.GetString("CAMERA_PAUSED", Culture);

        /// <summary>"Incorrect code: access denied"</summary>
        public static string INCORRECT_CODE_ACCESS_DENIED => ResourceManager.GetString("INCORRECT_CODE_ACCESS_DENIED", Culture);

        /// <summary>"Lane settings"</summary>
        public static string LANE_SETTINGS => ResourceManager.GetString("LANE_SETTINGS", Culture);

        /// <summary>"The reference images could not be created: inspection is not possible."</summary>
        public static string MIN_MAX_NOT_CREATED => ResourceManager.GetString("MIN_MAX_NOT_CREATED", Culture);

        /// <summary>"The storage {0} is getting full: {1} {2} free of {3} {4} (warning below {5} GB)." (path, free size and unit, total size and unit, limit)</summary>
        public static string NAS_GETTING_FULL_WARNING => ResourceManager.GetString("NAS_GETTING_FULL_WARNING", Culture);

        /// <summary>"Nothing to inspect: no inspection is enabled."</summary>
        public static string NOTHING_TO_INSPECT => ResourceManager.GetString("NOTHING_TO_INSPECT", Culture);

        /// <summary>"No reference image"</summary>
        public static string NO_REFERENCE_IMAGE => ResourceManager.GetString("NO_REFERENCE_IMAGE", Culture);

        /// <summary>"Repeats on cylinder"</summary>
        public static string REPEATS_ON_CYLINDER => ResourceManager.GetString("REPEATS_ON_CYLINDER", Culture);

        /// <summary>"Repeat length"</summary>
        public static string REPEAT_LENGTH => ResourceManager.GetString("REPEAT_LENGTH", Culture);

        /// <summary>"Save the changes of job {0}?" (job)</summary>
        public static string SAVE_JOB => ResourceManager.GetString("SAVE_JOB", Culture);

        /// <summary>"Saving..."</summary>
        public static string SAVING => ResourceManager.GetString("SAVING", Culture);

        /// <summary>"Speed [ft/min]"</summary>
        public static string SPEED_FT_MIN => ResourceManager.GetString("SPEED_FT_MIN", Culture);

        /// <summary>"Speed [m/min]"</summary>
        public static string SPEED_M_MIN => ResourceManager.GetString("SPEED_M_MIN", Culture);

        /// <summary>"System running (no sync)"</summary>
        public static string SYSTEM_RUNNING_NO_SYNC => ResourceManager.GetString("SYSTEM_RUNNING_NO_SYNC", Culture);

        /// <summary>"System running (sync OK)"</summary>
        public static string SYSTEM_RUNNING_SYNC_OK => ResourceManager.GetString("SYSTEM_RUNNING_SYNC_OK", Culture);

        /// <summary>"System stopped"</summary>
        public static string SYSTEM_STOPPED => ResourceManager.GetString("SYSTEM_STOPPED", Culture);

        /// <summary>"Default job": the job name shown for the settings kept outside any job.</summary>
        public static string DEFAULT_JOB => ResourceManager.GetString("DEFAULT_JOB", Culture);

        /// <summary>"The order cannot be changed during production."</summary>
        public static string ORDER_CHANGE_DURING_PRODUCTION => ResourceManager.GetString("ORDER_CHANGE_DURING_PRODUCTION", Culture);

        /// <summary>"Could not change to order {0}."</summary>
        public static string ORDER_CHANGE_NO_SUCCESS => ResourceManager.GetString("ORDER_CHANGE_NO_SUCCESS", Culture);

        /// <summary>"The distance to the target is too long: it does not fit into the inspection buffer."</summary>
        public static string TARGETDISTANCE_TOO_LONG => ResourceManager.GetString("TARGETDISTANCE_TOO_LONG", Culture);

        /// <summary>"Unable to load the VDP database {0}: {1}" (file, reason)</summary>
        public static string UNABLE_TO_LOAD_VDP_DATABASE => ResourceManager.GetString("UNABLE_TO_LOAD_VDP_DATABASE", Culture);
    }
}
