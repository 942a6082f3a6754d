using System;
using TubeContracts.QLink;

namespace JalbeNix.QLink.UI
{
    /// <summary>
    /// The rewinder's view of the loaded roll.
    /// </summary>
    public class QLinkRewinder
    {
        /// <summary>
        /// The rewinder has synchronized with the roll: its roll-map data, the roll and the repeat
        /// the rewinder stands at.
        /// </summary>
        public static event Action<RewinderDefectsData, IRollTicket, int> TargetSynced = (d, r, p) => { };
    }
}
