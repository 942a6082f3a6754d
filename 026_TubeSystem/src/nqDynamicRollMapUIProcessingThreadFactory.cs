/*
 * A single factory whose threads carry the dynamic roll map name, with the base factory's priority
 * and background defaults.
 */
namespace TubeSystem
{
    public sealed class nqDynamicRollMapUIProcessingThreadFactory : nqThreadFactory
    {
        #region Construction etc.

        private nqDynamicRollMapUIProcessingThreadFactory()
        {
            threadName = "Dynamic Roll Map processing thread";
        }

        #endregion

        #region Public Fields

        /// <summary>
        /// The private constructor makes this field the only instance.
        /// </summary>
        public static readonly nqThreadFactory Instance = new nqDynamicRollMapUIProcessingThreadFactory();

        #endregion
    }
}
