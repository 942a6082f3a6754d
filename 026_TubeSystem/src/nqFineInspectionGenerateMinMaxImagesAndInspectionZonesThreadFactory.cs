/*
 * Same pattern as the coarse-inspection factory, but its one shared instance names the
 * fine-inspection thread; the priority and background settings are the same as the coarse
 * factory's.
 */
namespace TubeSystem
{
    public sealed class nqFineInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory : nqThreadFactory
    {
        #region Construction etc.

        /// <summary>
        /// Private, so Instance below is the only way to obtain this factory.
        /// </summary>
        private nqFineInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory()
        {
            threadName = "Fine inspection - generate Min/Max images and inspection zones thread";

            threadPriority = System.Threading.ThreadPriority.AboveNormal;

            threadIsBackground = false;
        }

        #endregion

        #region Public Fields

        public static readonly nqThreadFactory Instance = new nqFineInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory();

        #endregion
    }
}
