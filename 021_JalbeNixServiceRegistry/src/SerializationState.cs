namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Indicates that the StorageService is saving/loading a ro some kind of a stoarge by loading some persistence or about to save current configuration.
    /// </summary>
    public enum SerializationState
    {
        /// <summary>
        /// No means no load or save is running; the other members name the storage level involved.
        /// </summary>
        No,
        System,
        Job,
        Order,
        Roll
    }
}
