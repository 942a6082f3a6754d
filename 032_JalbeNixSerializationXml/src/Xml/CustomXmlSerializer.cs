/*
 * Turns an object graph into an XML document and writes it to a file in one step. SerializeToFile
 * builds the whole tree in memory with a fresh Writer, serializes it to bytes and only then opens
 * the file. Writer walks the graph recursively, element by element. Each value is written as a
 * null marker, as text, or as a back-reference to an object already written. Otherwise the value
 * is written with an id, then its dictionary or collection items, then its members. Object
 * identity for these ids is decided by ReferenceComparer, and the member filter given by
 * MemberSerializationOptions is applied only at the root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace JalbeNix.Serialization.Xml
{
    /// <summary>
    /// Writes an object graph in the settings XML format (see XmlFormat).
    /// </summary>
    public static class CustomXmlSerializer
    {
        /// <summary>
        /// Writes obj to fileName under the root element Header, stamped with the format version
        /// xmlVersion and, if given, the program version. The document is built in memory first,
        /// so a failing object leaves an existing file untouched.
        /// </summary>
        public static void SerializeToFile(object obj, string fileName, int xmlVersion, string Header,
            FileOptions optionsForFileStream = FileOptions.None, MemberSerializationOptions memberOptions = MemberSerializationOptions.None, string version = null)
        {
            // The root element is named after Header and always carries the format version.
            var root = new XElement(Header, new XAttribute(XmlFormat.VerAttr, xmlVersion));
            if (version != null)
            {
                root.Add(new XAttribute(XmlFormat.VersionAttr, version));
            }
            // The declared type is object, so the root gets a type attribute unless obj is exactly
            // an object instance; a null obj gives only the null attribute.
            new Writer().WriteValue(root, obj, typeof(object), memberOptions);

            byte[] bytes;
            using (var memory = new MemoryStream())
            {
                // The output is indented UTF-8 without a byte-order mark.
                using (var xml = XmlWriter.Create(memory, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
                {
                    new XDocument(root).Save(xml);
                }
                // The bytes are read only after the XmlWriter is disposed, which flushes
                // everything into the stream.
                bytes = memory.ToArray();
            }
            // FileMode.Create truncates any existing file, and FileShare.None keeps others out
            // while writing.
            using (var file = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 4096, optionsForFileStream))
            {
                file.Write(bytes, 0, bytes.Length);
            }
        }

        private sealed class Writer
        {
            /// <summary>
            /// Ids live only as long as this Writer, so each document numbers its objects from 1.
            /// </summary>
            private readonly Dictionary<object, int> ids = new Dictionary<object, int>(ReferenceComparer.Instance);

            public void WriteValue(XElement el, object value, Type declared, MemberSerializationOptions memberOptions = MemberSerializationOptions.None)
            {
                if (value == null)
                {
                    el.Add(new XAttribute(XmlFormat.NullAttr, true));
                    return;
                }
                var type = value.GetType();
                // The type attribute appears only when the runtime type differs from the declared
                // type with Nullable unwrapped; a boxed int declared as int? writes none.
                if (type != (Nullable.GetUnderlyingType(declared) ?? declared))
                {
                    el.Add(new XAttribute(XmlFormat.TypeAttr, XmlFormat.TypeName(type)));
                }
                // Text-convertible values return here before reference tracking, so they never get
                // an id or ref, even when they are reference types.
                if (XmlFormat.TextConverter(type) != null)
                {
                    el.Value = XmlFormat.ToText(value);
                    return;
                }
                if (!type.IsValueType)
                {
                    // An object already written, including one reached again through a cycle, is
                    // written only as a ref to its first id.
                    if (ids.TryGetValue(value, out int id))
                    {
                        el.Add(new XAttribute(XmlFormat.RefAttr, id));
                        return;
                    }
                    // The id is registered before the children are written, so a cycle back to
                    // this object finds it; ids run 1, 2, 3 in first-seen order.
                    ids.Add(value, id = ids.Count + 1);
                    el.Add(new XAttribute(XmlFormat.IdAttr, id));
                }

                // The dictionary test comes first, so a dictionary is written as key and value
                // pairs rather than as plain items.
                var keyValue = XmlFormat.DictionaryTypes(type);
                var itemType = XmlFormat.ItemType(type);
                if (keyValue != null)
                {
                    foreach (DictionaryEntry entry in (IDictionary)value)
                    {
                        var item = new XElement(XmlFormat.Item, new XElement(XmlFormat.Key), new XElement(XmlFormat.Value));
                        WriteValue(item.Element(XmlFormat.Key), entry.Key, keyValue[0]);
                        WriteValue(item.Element(XmlFormat.Value), entry.Value, keyValue[1]);
                        el.Add(item);
                    }
                }
                else if (itemType != null)
                {
                    foreach (var entry in (IEnumerable)value)
                    {
                        var item = new XElement(XmlFormat.Item);
                        WriteValue(item, entry, itemType);
                        el.Add(item);
                    }
                }
                // Arrays stop after their items, while other collections also go on to write their
                // members.
                if (type.IsArray)
                {
                    return;
                }
                foreach (var member in XmlFormat.GetMembers(type))
                {
                    // The recursive calls pass no options, so this filter applies only to the
                    // root's members and everything beneath them is written in full.
                    if ((memberOptions == MemberSerializationOptions.Splitable && !member.IsUser)
                        || (memberOptions == MemberSerializationOptions.SplitableReadOnly && member.IsUser))
                    {
                        continue;
                    }
                    var child = new XElement(member.Name);
                    WriteValue(child, member.Get(value), member.Type);
                    el.Add(child);
                }
            }
        }

        /// <summary>
        /// Compares by identity and uses the identity hash, ignoring overridden Equals, so two
        /// equal but distinct objects each get their own id.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
