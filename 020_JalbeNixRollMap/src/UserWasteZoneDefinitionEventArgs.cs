using TubeSystem.Objects;

namespace JalbeNix.RollMap
{
    public delegate void UserWasteZoneDefinitionEventHandler(UserWasteZoneDefinitionEventArgs e);

    /// <summary>
    /// A waste (or ignore) zone the operator dragged on the roll map: repeats Start..Stop over
    /// lanes LaneStart..LaneStop.
    /// </summary>
    public class UserWasteZoneDefinitionEventArgs
    {
        public UserWasteZoneDefinitionEventArgs(nqUserWasteZone zone, bool ignore)
        {
            Zone = zone;
            Ignore = ignore;
        }

        public nqUserWasteZone Zone { get; }

        /// <summary>true for an ignore zone, false for a waste zone.</summary>
        public bool Ignore { get; }
    }
}
