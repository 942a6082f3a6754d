/*
 * Declares attributes that carry no data of their own, plus one that carries a
 * SerializationOptions instance, so that code reading them by reflection can act on them. The
 * first three apply to classes and structs, the next two to properties and fields, and the last to
 * properties only.
 */
using System;

namespace TubeContracts.Serialization.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class XmlIgnoreBaseTypeAttribute : Attribute
    {
        public XmlIgnoreBaseTypeAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class CustomXmlSerializationOptionsAttribute : Attribute
    {
        /// <summary>
        /// Each attribute instance gets its own options object, whose three true defaults the
        /// constructor always replaces.
        /// </summary>
        public SerializationOptions SerializationOptions = new SerializationOptions();

        /// <summary>
        /// Arguments bind by position, so [CustomXmlSerializationOptions(false, true, false)] turns
        /// off the type cache, keeps graph serialization and omits type info.
        /// </summary>
        public CustomXmlSerializationOptionsAttribute(bool useTypeCache, bool useGraphSerialization, bool writeTypeInfo)
        {
            SerializationOptions.UseTypeCache = useTypeCache;
            SerializationOptions.UseGraphSerialization = useGraphSerialization;
            SerializationOptions.WriteTypeInfo = writeTypeInfo;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class XmlSerializeAsCustomTypeAttribute : Attribute
    {
        public XmlSerializeAsCustomTypeAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class XmlSerializeStaticAttribute : Attribute
    {
        public XmlSerializeStaticAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class XmlSerializeNonPublicAttribute : Attribute
    {
        public XmlSerializeNonPublicAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class StoreAsUserAttribute : Attribute
    {
        public StoreAsUserAttribute()
        {
        }
    }
}
