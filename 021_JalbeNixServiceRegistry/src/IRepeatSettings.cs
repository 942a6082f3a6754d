namespace JalbeNix.ServiceRegistry
{
    using TubeContracts.QLink;

    /// <summary>
    /// Provides settings specific to one image repeat
    /// </summary>
    public interface IRepeatSettings
    {
        /// <summary>
        /// Enumerate all PartialSettings
        /// </summary>
        ISettings this[SettingsType t] { get; }

        /// <summary>
        /// We want the inspection to run and generate a quicklink even if we scan, to get a fitting inspection result. If false, we only generate quicklinks.
        /// </summary>
        bool InspectionEnabled { get; }

        /// <summary>
        /// Gets the reference image to be used for reference view calculation (i.e. image subtraction).
        /// </summary>
        TubeContracts.Inspection.ReferenceImage.IReferenceRepeatInfo ReferenceImageInfo { get; }

        /// <summary>
        /// information that is available for this moment
        /// </summary>
        IRollTicket RollTicket { get; }

        /// <summary>
        /// The lanes inspected in this repeat, and the mask of the lanes switched off (one bit a lane).
        /// </summary>
        ILane[] Lanes { get; }

        uint DisabledLanesMask { get; }
    }
}
