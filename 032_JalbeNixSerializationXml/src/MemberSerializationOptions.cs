namespace JalbeNix.Serialization
{
    /// <summary>
    /// Which members of a splitable setting (StoreIn User with [StoreAsUser] properties) go into a
    /// file: None writes all; Splitable writes only the [StoreAsUser] members (the part the user
    /// edits, kept per job); SplitableReadOnly writes only the other members (the system part).
    /// Applies to the members of the root object.
    /// </summary>
    public enum MemberSerializationOptions
    {
        None = 0,
        SplitableReadOnly = 1,
        Splitable = 2
    }
}
