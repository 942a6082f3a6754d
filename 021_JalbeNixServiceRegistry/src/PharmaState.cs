/*
 * Declares an enum of eight states with no explicit underlying values.
 */
namespace JalbeNix.ServiceRegistry
{
    public enum PharmaState
    {
        /// <summary>
        /// First member, so it has value zero and is the enum's default.
        /// </summary>
        WaitingForDefect,    
        WaitingForReinspection,              
        DefectFoundWaitingForStop,
        NoDefectRewinding,       
        DefectFoundRewinding,
        DefectFoundForwardUninspected,
        WaitingForForward,
        /// <summary>
        /// Last member, value 7; reordering members renumbers all of them.
        /// </summary>
        Prepare
    }
}
