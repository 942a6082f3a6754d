using System.IO;
using System.Linq;

namespace AuxiliaryFunctions.IO
{
    public static class Files
    {
        /// <summary>Time stamp format for file and folder names: sorts by time, no characters a path refuses.</summary>
        public const string CasualDateTimeFormat = "yyyy-MM-dd_HH-mm-ss";

        /// <summary>The legacy user settings file (nqUserSettings) that RemoveObsoleteSettings migrates and deletes.</summary>
        public const string DefinitionUserSettingsFileName = "nqUserSettings.xml";

        /// <summary>The traversing camera's reference image, saved as a debug image when it is taken.</summary>
        public const string TraverseCameraReferenceImageFileName = "TraverseCameraReferenceImage.bmp";

        /// <summary>The partial line averages (registration profile) of that reference, saved beside it.</summary>
        public const string TraverseCameraReferenceComputationFileName = "TraverseCameraReferenceComputation.txt";

        /// <summary>The reference image saved in the job's folder with each job save (image, and its info as Reference.png.json beside it).</summary>
        public const string ReferenceFileName = "Reference.png";

        /// <summary>The company logo in the settings folder that the PDF roll report prints in its header, if it is there.</summary>
        public const string CompanyLogoFileName = "CompanyLogo.png";

        /// <summary>The newest format version of that file that is still read.</summary>
        public const int DefinitionUserSettingsFileFormatCurrentVersion = 1;

        /// <summary>
        /// The name with every character a file name may not hold, and each of the extra ones,
        /// replaced.
        /// </summary>
        public static string MakeSafeFileName(string name, char[] additionalInvalidChars, char replacement)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(additionalInvalidChars ?? new char[0]).Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' });
            var chars = (name ?? string.Empty).ToCharArray();
            foreach (var c in invalid)
            {
                for (int i = 0; i < chars.Length; i++)
                {
                    if (chars[i] == c)
                        chars[i] = replacement;
                }
            }
            return new string(chars);
        }

        /// <summary>The bytes the files in the folder and its subfolders take; 0 if it does not exist.</summary>
        public static long GetDirectoryUsed(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return 0;
            return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        /// <summary>Debug images of the minimum and maximum reference planes, saved when a reference's inspection data is made.</summary>
        public const string MinRedFileName = "MinRed.bmp";
        public const string MinGreenFileName = "MinGreen.bmp";
        public const string MinBlueFileName = "MinBlue.bmp";
        public const string MaxRedFileName = "MaxRed.bmp";
        public const string MaxGreenFileName = "MaxGreen.bmp";
        public const string MaxBlueFileName = "MaxBlue.bmp";

        /// <summary>Debug image of the feature map of the high-resolution defect inspection.</summary>
        public const string HRInspectionFeatureMapFileName = "HRInspectionFeatureMap.png";

        /// <summary>Debug image of the inspection zones, named after the inspections that use them, e.g. "InspectionZones_Coarse_Fine.bmp".</summary>
        public static string GetInspectionZonesFileName(bool useCoarseInspection, bool useFineInspection)
        {
            return "InspectionZones" + (useCoarseInspection ? "_Coarse" : "") + (useFineInspection ? "_Fine" : "") + ".bmp";
        }
    }
}
