namespace JalbeNix.DefectQueue
{
    /// <summary>
    /// A repeat shown in the defect queue.
    /// </summary>
    public interface IRepeat
    {
        /// <summary>
        /// Repeat ID of the defect shown in this element, -1 when it shows none.
        /// </summary>
        int ID { get; }

        /// <summary>
        /// Lines the defect has passed the target by; negative while it has not reached it yet.
        /// </summary>
        long DistanceToTarget { get; }
    }
}
