/*
 * Reads the SimuCamEnabled flag and the SimuCamDirectory path from appSettings on every access.
 * IsEnabled throws when the value is missing or is not a boolean string.
 */
using System.Configuration;

namespace JalbeNix.Vision.Settings
{
    public static class SimuCamSettings
    {
        public static bool IsEnabled => bool.Parse(ConfigurationManager.AppSettings["SimuCamEnabled"]);
        public static string Directory => ConfigurationManager.AppSettings["SimuCamDirectory"];
    }
}
