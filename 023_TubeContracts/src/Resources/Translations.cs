/*
 * Gives typed access to this assembly's embedded Translations texts: the ResourceManager is built
 * on first read and then reused, and each text property looks up the resource named like the
 * property itself in Culture.
 */
namespace TubeContracts.Resources
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Texts of the shared contracts (Translations.resx).
    /// </summary>
    public class Translations
    {
        private static ResourceManager s_ResourceManager;

        /// <summary>
        /// A LocalizedDescriptionAttribute given this type finds this static property by its name,
        /// ResourceManager, through reflection.
        /// </summary>
        public static ResourceManager ResourceManager
        {
            get
            {
                if (s_ResourceManager == null)
                {
                    // The base name must match the embedded resource's namespace-qualified name,
                    // or GetString throws MissingManifestResourceException.
                    s_ResourceManager = new ResourceManager("TubeContracts.Resources.Translations", typeof(Translations).Assembly);
                }
                return s_ResourceManager;
            }
        }

        /// <summary>
        /// While null, lookups use the thread's current UI culture.
        /// </summary>
        public static CultureInfo Culture { get; set; }

        /// <summary>
        /// nameof keeps the key equal to the property name, so renaming a property changes the
        /// resource it reads; a missing key gives null.
        /// </summary>
        public static string ACTIVATED => ResourceManager.GetString(nameof(ACTIVATED), Culture);
        public static string DEACTIVATED => ResourceManager.GetString(nameof(DEACTIVATED), Culture);
        public static string DEFECTCATEGORY_INSPECTIONSMALL => ResourceManager.GetString(nameof(DEFECTCATEGORY_INSPECTIONSMALL), Culture);
        public static string DEFECTCATEGORY_INSPECTIONMEDIUM => ResourceManager.GetString(nameof(DEFECTCATEGORY_INSPECTIONMEDIUM), Culture);
        public static string DEFECTCATEGORY_INSPECTIONLARGE => ResourceManager.GetString(nameof(DEFECTCATEGORY_INSPECTIONLARGE), Culture);
        public static string DEFECTCATEGORY_INSPECTIONBARCODE => ResourceManager.GetString(nameof(DEFECTCATEGORY_INSPECTIONBARCODE), Culture);
        public static string DEFECTCATEGORY_INSPECTIONDELTAE => ResourceManager.GetString(nameof(DEFECTCATEGORY_INSPECTIONDELTAE), Culture);
        public static string DEFECTCATEGORY_INSPECTIONMEASUREMENT => ResourceManager.GetString(nameof(DEFECTCATEGORY_INSPECTIONMEASUREMENT), Culture);
        public static string DEFECTCATEGORY_INSPECTIONOCR => ResourceManager.GetString(nameof(DEFECTCATEGORY_INSPECTIONOCR), Culture);
        public static string DEFECTCATEGORY_QLINKACCEPTED => ResourceManager.GetString(nameof(DEFECTCATEGORY_QLINKACCEPTED), Culture);
    }
}
