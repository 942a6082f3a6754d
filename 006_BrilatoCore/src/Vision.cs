/*
 * Keeps one process-wide IuEyeThreadClass, null until SetThreadClassObject stores it; a later call
 * replaces it.
 */
using TubeHardware;

namespace Brilato.Core
{
    public static class Vision
    {
        public static IuEyeThreadClass Instance { get; private set; }

        public static void SetThreadClassObject(IuEyeThreadClass aEyeThreadClassObject)
        {
            Instance = aEyeThreadClassObject;
        }
    }
}
