using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Serialized to JSON by name, so renaming a member changes the wire format.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConnectRollState
    {
        None = 0,
        InProduction = 1,
        Pending = 2,
        Sealed = 3,
        Skipped = 4,
        Deleted = 5,
        Finished = 6,

        /// <summary>
        /// A backup copy of a roll.
        /// </summary>
        BACKUP = 7,

        // Other names callers use for the same states.
        NONE = None,
        ACTIVE = InProduction,
        IN_USE = Pending,
        SUSPENDED = Skipped,
        DELETED = Deleted,
        COMPLETE = Finished,
    }
}
