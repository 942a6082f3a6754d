using TubeContracts.QLink;

namespace JalbeNix.RollMap.UI.LaneState
{
    internal static class IRollTicketExtension
    {
        /// <summary>
        /// Does the ticket allow membership changes and interlocks?<br/>
        ///   Editable in the <see cref="RollState.Unset"/>, <see cref="RollState.Idle"/> and
        ///   <see cref="RollState.Error"/> states; a missing ticket is never editable.
        /// </summary>
        public static bool IsEditable(this IRollTicket concrete)
        {
            // A null ticket counts as not editable rather than throwing.
            if (null == concrete)
                return false;

            // State is read once into a local, so all three comparisons test the same value even
            // if the ticket's state changes between reads.
            var state = concrete.State;
            return RollState.Unset == state
                || RollState.Idle   == state
                || RollState.Error  == state;
        }
    }
}
