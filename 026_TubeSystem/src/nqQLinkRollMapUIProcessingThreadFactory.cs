/*
 * A single factory whose threads carry the QLink roll map name, with the base factory's priority
 * and background defaults.
 */
namespace TubeSystem
{
    public sealed class nqQLinkRollMapUIProcessingThreadFactory : nqThreadFactory
    {
        #region Construction etc.

        private nqQLinkRollMapUIProcessingThreadFactory()
        {
            threadName = "QLink Roll Map processing thread";
        }

        #endregion

        #region Public Fields

        /// <summary>
        /// The private constructor makes this field the only instance.
        /// </summary>
        public static readonly nqThreadFactory Instance = new nqQLinkRollMapUIProcessingThreadFactory();

        #endregion
    }
}
