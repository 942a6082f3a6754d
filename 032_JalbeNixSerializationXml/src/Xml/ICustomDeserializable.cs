namespace JalbeNix.Serialization.Xml
{
    /// <summary>
    /// The deserializer sets IsDeserializing while it fills the object's members, so setters can
    /// skip side effects meant for user changes.
    /// </summary>
    public interface ICustomDeserializable
    {
        bool IsDeserializing { get; set; }
    }
}
