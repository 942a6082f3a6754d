/*
 * Reads a settings XML file back into an object graph. Deserialize loads the document, rejects a
 * format version above the caller's maximum, and hands the root element to a new Reader.
 * Reader.ReadValue recurses over elements: a null or ref attribute returns at once, text types are
 * parsed from the element's text, arrays are built from Item children, and any other object is
 * created, registered under its id, filled as a dictionary or collection, and then given its
 * member values by child element name. The id table lives in one Reader, so a ref resolves only
 * within one file.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace JalbeNix.Serialization.Xml
{
    /// <summary>
    /// Reads files written by CustomXmlSerializer. Elements that name no member are skipped, and
    /// members missing from the file keep the values the object's constructor gave them.
    /// </summary>
    public static class CustomXmlDeserializer
    {
        /// <summary>
        /// Shared by every thread and every call; GetType consults it only after the type named in
        /// the file was missing, unresolved or not assignable to the declared type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Type> typeMappings = new ConcurrentDictionary<Type, Type>();

        /// <summary>
        /// Members declared as mappedType (an interface or abstract type) whose file gives no
        /// usable type are created as T.
        /// </summary>
        public static void AddTypeMapping<T>(Type mappedType)
        {
            // A second mapping for the same declared type replaces the first.
            typeMappings[mappedType] = typeof(T);
        }

        /// <summary>
        /// Null when the file does not exist; throws when it cannot be read.
        /// </summary>
        public static T DeserializeFromFileOrNull<T>(string directory, string fileName, int maxSupportedVer) where T : class
        {
            return (T)DeserializeFromFileOrNull(directory, fileName, maxSupportedVer, typeof(T));
        }

        /// <summary>
        /// Null when the file does not exist; throws when it cannot be read. ctorArgs go to the
        /// constructor of the root object.
        /// </summary>
        public static object DeserializeFromFileOrNull(string directory, string fileName, int maxSupportedVer, Type t, params object[] ctorArgs)
        {
            string path = Path.Combine(directory, fileName);
            return File.Exists(path) ? Deserialize(path, maxSupportedVer, t, ctorArgs) : null;
        }

        /// <summary>
        /// A new T when the file is missing or cannot be read.
        /// </summary>
        public static T DeserializeFromFileOrDefault<T>(string directory, string fileName, int maxSupportedVer) where T : class, new()
        {
            try
            {
                // A root element carrying null="true" reads as null, so it also yields a new T.
                return DeserializeFromFileOrNull<T>(directory, fileName, maxSupportedVer) ?? new T();
            }
            catch (Exception)
            {
                // Any failure, including a format version above maxSupportedVer, falls back to a
                // new T.
                return new T();
            }
        }

        /// <summary>
        /// Reads the object of the type the file names (T or derived from it); default(T) when the
        /// file does not exist.
        /// </summary>
        public static T DeserializeTypeFile<T>(string fileName, int maxSupportedVer)
        {
            // fileName is used as the whole path, and no ctorArgs are passed, so the root is
            // created as Create does for any member.
            return File.Exists(fileName) ? (T)Deserialize(fileName, maxSupportedVer, typeof(T), null) : default(T);
        }

        private static object Deserialize(string path, int maxSupportedVer, Type t, object[] ctorArgs)
        {
            var root = XDocument.Load(path).Root;
            // A missing ver attribute counts as 0. Example: ver="3" with maxSupportedVer 2 throws,
            // while ver="2" is read.
            int ver = (int?)root.Attribute(XmlFormat.VerAttr) ?? 0;
            if (ver > maxSupportedVer)
            {
                throw new NotSupportedException($"{path} has format version {ver}, newer than {maxSupportedVer}.");
            }
            return new Reader().ReadValue(root, t, ctorArgs);
        }

        private sealed class Reader
        {
            private readonly Dictionary<string, object> ids = new Dictionary<string, object>();

            public object ReadValue(XElement el, Type declared, object[] ctorArgs = null)
            {
                // null="true" wins over every other attribute; a missing attribute or null="false"
                // carries on.
                if ((bool?)el.Attribute(XmlFormat.NullAttr) == true)
                {
                    return null;
                }
                var reference = (string)el.Attribute(XmlFormat.RefAttr);
                if (reference != null)
                {
                    // Only ids registered earlier in this file can be found; an unknown ref throws
                    // rather than reading as null.
                    return ids.TryGetValue(reference, out var known) ? known : throw new InvalidDataException($"Unknown ref {reference} in <{el.Name}>.");
                }
                // For a declared Nullable<T> the underlying T is used, so an int? member is read
                // as int text.
                var type = GetType(el, Nullable.GetUnderlyingType(declared) ?? declared);
                if (XmlFormat.TextConverter(type) != null)
                {
                    // Text values return before Register, so they never get an id and cannot be
                    // the target of a ref.
                    return XmlFormat.FromText(el.Value, type);
                }

                var itemType = XmlFormat.ItemType(type);
                var keyValue = XmlFormat.DictionaryTypes(type);
                var items = el.Elements(XmlFormat.Item);
                if (type.IsArray)
                {
                    // Each item is read with the array's element type as its declared type, so an
                    // item may still name a derived type.
                    var values = items.Select(i => ReadValue(i, itemType)).ToArray();
                    var array = Array.CreateInstance(itemType, values.Length);
                    // Copying from object[] into the typed array unboxes value-type items.
                    Array.Copy(values, array, values.Length);
                    // The array is registered only after its items are read, so an item cannot
                    // refer back to the array itself.
                    return Register(el, array);
                }

                // The object is registered before its children are read, so a child can refer back
                // to it by ref and cycles resolve.
                var obj = Register(el, Create(type, ctorArgs));
                var custom = obj as ICustomDeserializable;
                if (custom != null)
                {
                    custom.IsDeserializing = true;
                }
                if (keyValue != null)
                {
                    // Key and Value are read with the dictionary's declared types; IDictionary.Add
                    // throws on a duplicate key, including a key the constructor already added.
                    foreach (var item in items)
                    {
                        ((IDictionary)obj).Add(ReadValue(item.Element(XmlFormat.Key), keyValue[0]), ReadValue(item.Element(XmlFormat.Value), keyValue[1]));
                    }
                }
                else if (itemType != null)
                {
                    // Example: List<int> is an IList and takes IList.Add; HashSet<int> is not, so
                    // ICollection<int>.Add is invoked through reflection.
                    var add = obj is IList ? null : XmlFormat.Generic(type, typeof(ICollection<>)).GetMethod("Add");
                    foreach (var item in items)
                    {
                        var value = ReadValue(item, itemType);
                        if (add == null)
                        {
                            ((IList)obj).Add(value);
                        }
                        else
                        {
                            add.Invoke(obj, new[] { value });
                        }
                    }
                }
                // Every child element is tried against the members, Item children included; names
                // that match no member are skipped.
                var members = XmlFormat.GetMembers(type);
                foreach (var child in el.Elements())
                {
                    var member = members.FirstOrDefault(m => m.Name == child.Name.LocalName);
                    if (member != null)
                    {
                        // Values are read with the member's declared type; if the file repeats a
                        // name, the last element wins.
                        member.Set(obj, ReadValue(child, member.Type));
                    }
                }
                if (custom != null)
                {
                    custom.IsDeserializing = false;
                }
                return obj;
            }

            private object Register(XElement el, object obj)
            {
                // If an id repeats in the file, the later object replaces the earlier one for any
                // ref that follows.
                var id = (string)el.Attribute(XmlFormat.IdAttr);
                if (id != null)
                {
                    ids[id] = obj;
                }
                return obj;
            }

            /// <summary>
            /// The type the file names if it fits the declared type; else the declared type, or
            /// its mapping when the declared type cannot be created.
            /// </summary>
            private static Type GetType(XElement el, Type declared)
            {
                var name = (string)el.Attribute(XmlFormat.TypeAttr);
                var named = name != null ? XmlFormat.ResolveType(name) : null;
                // The file's type wins only when it fits the declared type; an unknown or
                // unrelated name is treated as if absent.
                if (named != null && declared.IsAssignableFrom(named))
                {
                    return named;
                }
                // The mapping is checked for concrete declared types too, so it can replace a type
                // that could be created directly.
                if (typeMappings.TryGetValue(declared, out var mapped))
                {
                    return mapped;
                }
                if (declared.IsInterface || declared.IsAbstract)
                {
                    throw new InvalidDataException($"No type to create for <{el.Name}> declared as {declared}" + (name != null ? $" (file names {name})." : "."));
                }
                return declared;
            }

            private static object Create(Type type, object[] ctorArgs)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                if (ctorArgs != null && ctorArgs.Length > 0)
                {
                    // Only the root receives ctorArgs; the constructor is chosen by the argument
                    // types and may be non-public.
                    return Activator.CreateInstance(type, flags, null, ctorArgs, null);
                }
                // Without a parameterless constructor the object is made without running any
                // constructor, so members missing from the file keep zero or null.
                return type.IsValueType || type.GetConstructor(flags, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true)
                    : FormatterServices.GetUninitializedObject(type);
            }
        }
    }
}
