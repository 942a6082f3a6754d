using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace JalbeNix.Serialization.Xml
{
    /// <summary>
    /// The settings file format shared by CustomXmlSerializer and CustomXmlDeserializer.
    /// The root element (named by the caller, e.g. "settings") carries the format version "ver",
    /// optionally the program "version", and the object's "type". Every member is a child element
    /// named after it: simple values as invariant text, objects as nested members, collections as
    /// "Item" children (dictionaries: "Item" with "Key" and "Value"). An element whose value's type
    /// differs from the declared type carries "type"; a null value carries null="true"; objects
    /// carry "id", and a repeated object is written as a "ref" to it.
    /// Members are public read/write properties and public fields, non-public ones with
    /// [XmlSerializeNonPublic]; [XmlIgnore] leaves one out.
    /// </summary>
    internal static class XmlFormat
    {
        internal const string Item = "Item", Key = "Key", Value = "Value";
        internal const string TypeAttr = "type", IdAttr = "id", RefAttr = "ref", NullAttr = "null";
        internal const string VerAttr = "ver", VersionAttr = "version";

        internal sealed class Member
        {
            public string Name;
            public Type Type;
            public bool IsUser;
            public Func<object, object> Get;
            public Action<object, object> Set;
        }

        private static readonly ConcurrentDictionary<Type, Member[]> members = new ConcurrentDictionary<Type, Member[]>();
        private static readonly ConcurrentDictionary<Type, TypeConverter> textConverters = new ConcurrentDictionary<Type, TypeConverter>();
        private static readonly ConcurrentDictionary<string, Type> types = new ConcurrentDictionary<string, Type>();

        internal static Member[] GetMembers(Type type)
        {
            return members.GetOrAdd(type, t =>
            {
                var list = new List<Member>();
                // Collections keep only the members their own (non-framework) types add.
                bool ownOnly = typeof(IEnumerable).IsAssignableFrom(t);
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (var inherited in t.GetProperties(flags))
                {
                    if (inherited.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }
                    // Seen from a derived type, a property hides its private accessors.
                    var p = inherited.DeclaringType.GetProperty(inherited.Name, flags | BindingFlags.DeclaredOnly);
                    MethodInfo get = p.GetGetMethod(true), set = p.GetSetMethod(true);
                    // The deserializer itself sets ICustomDeserializable.IsDeserializing; it is no setting.
                    bool isDeserializingProperty = p.Name == nameof(ICustomDeserializable.IsDeserializing) && typeof(ICustomDeserializable).IsAssignableFrom(t);
                    if (get == null || set == null || isDeserializingProperty || !Wanted(p, get.IsPublic && set.IsPublic, ownOnly))
                    {
                        continue;
                    }
                    Add(list, p, p.PropertyType, p.GetValue, p.SetValue);
                }
                foreach (var f in t.GetFields(flags))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType) || !Wanted(f, f.IsPublic, ownOnly))
                    {
                        continue;
                    }
                    Add(list, f, f.FieldType, f.GetValue, f.SetValue);
                }
                return list.ToArray();
            });
        }

        private static bool Wanted(MemberInfo m, bool isPublic, bool ownOnly)
        {
            return (isPublic || Attribute.IsDefined(m, typeof(XmlSerializeNonPublicAttribute)))
                && !Attribute.IsDefined(m, typeof(XmlIgnoreAttribute))
                && !(ownOnly && (m.DeclaringType.Namespace == "System" || (m.DeclaringType.Namespace ?? "").StartsWith("System.")));
        }

        private static void Add(List<Member> list, MemberInfo m, Type type, Func<object, object> get, Action<object, object> set)
        {
            // A member hidden by a derived one ("new") is listed after it and left out.
            if (list.All(x => x.Name != m.Name))
            {
                list.Add(new Member { Name = m.Name, Type = type, IsUser = Attribute.IsDefined(m, typeof(StoreAsUserAttribute)), Get = get, Set = set });
            }
        }

        /// <summary>
        /// Copies the members the format stores from source onto target (of the same type),
        /// without the [StoreAsUser] ones if systemOnly.
        /// </summary>
        internal static void CopyMembers(object source, object target, bool systemOnly)
        {
            foreach (var member in GetMembers(target.GetType()).Where(m => !(systemOnly && m.IsUser)))
            {
                member.Set(target, member.Get(source));
            }
        }

        /// <summary>
        /// Returns the converter for types written as one text, or null for types written as elements.
        /// </summary>
        internal static TypeConverter TextConverter(Type t)
        {
            return textConverters.GetOrAdd(t, type =>
            {
                if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                    || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(byte[]))
                {
                    return new TypeConverter();
                }
                if (typeof(IEnumerable).IsAssignableFrom(type) || type == typeof(object))
                {
                    return null;
                }
                var c = TypeDescriptor.GetConverter(type);
                bool usable = c.GetType() != typeof(TypeConverter) && !(c is ReferenceConverter) && !(c is ExpandableObjectConverter)
                    && !(c is NullableConverter) && c.CanConvertTo(typeof(string)) && c.CanConvertFrom(typeof(string));
                return usable ? c : null;
            });
        }

        internal static string ToText(object value)
        {
            switch (value)
            {
                case string s: return s;
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case DateTime dt: return XmlConvert.ToString(dt, XmlDateTimeSerializationMode.RoundtripKind);
                case TimeSpan ts: return XmlConvert.ToString(ts);
                case byte[] b: return Convert.ToBase64String(b);
                case Enum e: return e.ToString();
                case IConvertible c: return c.ToString(CultureInfo.InvariantCulture);
                case Guid g: return g.ToString();
            }
            return TextConverter(value.GetType()).ConvertToInvariantString(value);
        }

        internal static object FromText(string text, Type t)
        {
            if (t == typeof(string)) return text;
            if (t.IsEnum) return Enum.Parse(t, text);
            if (t == typeof(DateTime)) return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
            if (t == typeof(TimeSpan)) return XmlConvert.ToTimeSpan(text);
            if (t == typeof(Guid)) return new Guid(text);
            if (t == typeof(byte[])) return Convert.FromBase64String(text);
            if (typeof(IConvertible).IsAssignableFrom(t)) return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            return TextConverter(t).ConvertFromInvariantString(text);
        }

        /// <summary>
        /// Key and value types of a dictionary type, or null.
        /// </summary>
        internal static Type[] DictionaryTypes(Type t)
        {
            if (!typeof(IDictionary).IsAssignableFrom(t))
            {
                return null;
            }
            var generic = Generic(t, typeof(IDictionary<,>));
            return generic != null ? generic.GetGenericArguments() : new[] { typeof(object), typeof(object) };
        }

        /// <summary>
        /// Item type of an array or a collection that can be added to, or null.
        /// </summary>
        internal static Type ItemType(Type t)
        {
            if (t.IsArray)
            {
                return t.GetElementType();
            }
            if (t == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(t))
            {
                return null;
            }
            var generic = Generic(t, typeof(ICollection<>));
            return generic != null ? generic.GetGenericArguments()[0] : typeof(IList).IsAssignableFrom(t) ? typeof(object) : null;
        }

        internal static Type Generic(Type t, Type definition)
        {
            return new[] { t }.Concat(t.GetInterfaces()).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == definition);
        }

        internal static string TypeName(Type t)
        {
            return t.FullName;
        }

        /// <summary>
        /// Finds a type by the name written in a file, in any loaded assembly; null if none has it.
        /// </summary>
        internal static Type ResolveType(string name)
        {
            return types.GetOrAdd(name, n =>
            {
                var t = Type.GetType(n, false);
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    t = t ?? asm.GetType(n, false);
                }
                return t;
            });
        }
    }
}
