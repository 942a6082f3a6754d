/*
 * Provides one shared nqThreadFactory set up for the coarse-inspection thread that generates
 * Min/Max images and inspection zones, with above-normal priority and the background flag cleared.
 */
namespace TubeSystem
{
    public sealed class nqCoarseInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory : nqThreadFactory
    {
        #region Construction etc.

        private nqCoarseInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory()
        {
            threadName = "Coarse inspection - generate Min/Max images and inspection zones thread";
            
            threadPriority = System.Threading.ThreadPriority.AboveNormal;

            threadIsBackground = false;            
        }

        #endregion

        #region Public Fields

        /// <summary>
        /// Created once by the static initializer; because the constructor is private, this is the
        /// only instance.
        /// </summary>
        public static readonly nqThreadFactory Instance = new nqCoarseInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory();

        #endregion
    }
}
