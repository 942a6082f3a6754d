/*
 * Three public serialization flags, all true by default, and a subclass that adds three Override
 * flags, each true.
 */
namespace TubeContracts.Serialization
{
    public class SerializationOptions
    {
        public bool UseTypeCache = true;
        public bool UseGraphSerialization = true;
        public bool WriteTypeInfo = true;
    }

    public class SerializationOptionsOverride : SerializationOptions
    {
        public new bool OverrideUseTypeCache = true;
        public new bool OverrideUseGraphSerialization = true;
        public new bool OverrideWriteTypeInfo = true;

        /// <summary>
        /// Runs after the base initializers, leaving graph serialization as the only base flag
        /// still true.
        /// </summary>
        public SerializationOptionsOverride()
        {
            UseTypeCache = false;
            UseGraphSerialization = true;
            WriteTypeInfo = false;
        }
    }
}
